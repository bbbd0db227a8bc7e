using System;

namespace Ralvenor.Plugin;

/// <summary>
/// Returns the same value; for value types, changes made inside the action are lost.
/// </summary>
static class Fluent
{
    /// <summary>Applies <paramref name="a"/> to the value and returns it (Kotlin-style).</summary>
    public static T Also<T>(this T t, Action<T> a) { a(t); return t; }
}
