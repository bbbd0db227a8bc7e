/*
 * Converts Israel Transverse Mercator easting and northing to WGS84 longitude and latitude, and
 * builds map links from a point. The inverse projection uses series in the third flattening. The
 * grid point is first normalised against the meridian distance of the origin, M0. It is then
 * corrected by the Be terms and turned from conformal to geodetic latitude with the De terms. That
 * GRS80 position goes to Cartesian coordinates, through a seven-term datum shift, and back to
 * latitude and longitude on the WGS84 ellipsoid.
 */
using System;
using System.Globalization;

namespace Ralvenor.Core
{
    /// <summary>
    /// Coordinates here are already in Israel Transverse Mercator, so there is no
    /// reprojection for drawing. What is needed is that projection's inverse (to get
    /// to a map for the "open in Google Maps" button) and a link to GovMap.
    /// </summary>
    public static class Geo
    {
        // --- Israel mercator, EPSG:2039 (GRS80 ellipsoid) ---
        const double Rad = Math.PI / 180, Sec = Math.PI / 180 / 3600;
        const double A_ = 6378137.0;
        const double Lat0 = 31 + 44 / 60.0 + 3.817 / 3600;
        const double Lon0 = 35 + 12 / 60.0 + 16.261 / 3600;
        const double K0 = 1.0000067, Fe = 219529.584, Fn = 626907.39;
        /// <summary>
        /// The third flattening is n = f / (2 - f), and every series coefficient below is a
        /// polynomial in it.
        /// </summary>
        static readonly double N = FGrs / (2 - FGrs);
        static readonly double A = A_ / (1 + N) * (1 + N * N / 4 + Math.Pow(N, 4) / 64);
        /// <summary>
        /// Al, Be and De must stay declared above M0, because static readonly fields initialise in
        /// textual order and Northing reads A, N and Al.
        /// </summary>
        static readonly double[] Al =
        {
            N / 2 - 2 * N * N / 3 + 5 * Math.Pow(N, 3) / 16,
            13 * N * N / 48 - 3 * Math.Pow(N, 3) / 5,
            61 * Math.Pow(N, 3) / 240
        };
        static readonly double[] Be =
        {
            N / 2 - 2 * N * N / 3 + 37 * Math.Pow(N, 3) / 96,
            N * N / 48 + Math.Pow(N, 3) / 15,
            17 * Math.Pow(N, 3) / 480
        };
        static readonly double[] De =
        {
            2 * N - 2 * N * N / 3 - 2 * Math.Pow(N, 3),
            7 * N * N / 3 - 8 * Math.Pow(N, 3) / 5,
            56 * Math.Pow(N, 3) / 15
        };

        static double Atanh(double x) { return 0.5 * Math.Log((1 + x) / (1 - x)); }
        static double Northing(double lat)
        {
            // 2√n / (1 + n) equals the first eccentricity e, since e² = f(2 − f) and f = 2n / (1 +
            // n).
            double t = 2 * Math.Sqrt(N) / (1 + N);
            double s = Math.Sin(lat * Rad);
            double psi = Math.Atan2(Math.Sinh(Atanh(s) - t * Atanh(t * s)), 1);
            // Eta is zero on the central meridian, so the forward series reduces to the scaled
            // meridian distance for that latitude.
            double eta = 0, xi = psi;
            for (int j = 1; j <= 3; j++) xi += Al[j - 1] * Math.Sin(2 * j * psi) * Math.Cosh(2 * j * eta);
            return K0 * A * xi;
        }
        static readonly double M0 = Northing(Lat0);

        /// <summary>ITM to WGS84. Returns {lon, lat}: longitude first, so a point is {x, y}.</summary>
        public static double[] ItmToWgs84(double e, double n)
        {
            // Adding M0 measures northing from the equator instead of from the origin latitude.
            // Both values are then divided by K0 · A to get the normalised series arguments.
            double xi = (n - Fn + M0) / (K0 * A), eta = (e - Fe) / (K0 * A);
            double xi2 = xi, eta2 = eta;
            for (int j = 1; j <= 3; j++)
            {
                xi2 -= Be[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
                eta2 -= Be[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
            }
            double chi = Math.Asin(Math.Sin(xi2) / Math.Cosh(eta2));
            double lat = chi;
            for (int j = 1; j <= 3; j++) lat += De[j - 1] * Math.Sin(2 * j * chi);
            double latDeg = lat / Rad;
            double lon = Lon0 + Math.Atan2(Math.Sinh(eta2), Math.Cos(xi2)) / Rad;
            // Through GRS80, with the Israel 1993 to WGS84 shift.
            var g = ToCart(latDeg, lon, FGrs);
            const double hx = 23.772, hy = 17.49, hz = 17.859, hrx = 1.5184364492350666e-6,
                         hry = 8.982336995388817e-6, hrz = -8.110884403594427e-6, hs = -5.4262e-6;
            double k = 1 + hs, x = g[0], y = g[1], z = g[2];
            var w = FromCart(new[] { hx + k * (x + hrz * y - hry * z), hy + k * (-hrz * x + y + hrx * z), hz + k * (hry * x - hrx * y + z) }, FWgs);
            // FromCart returns {lat, lon}, and the swap gives {lon, lat}.
            return new[] { w[1], w[0] };
        }
        const double FGrs = 1 / 298.257222101, FWgs = 1 / 298.257223563;
        static double[] ToCart(double lat, double lon, double f)
        {
            double e2 = f * (2 - f);
            double φ = lat * Rad, λ = lon * Rad;
            double nn = A_ / Math.Sqrt(1 - e2 * Math.Pow(Math.Sin(φ), 2));
            return new[] { nn * Math.Cos(φ) * Math.Cos(λ), nn * Math.Cos(φ) * Math.Sin(λ), nn * (1 - e2) * Math.Sin(φ) };
        }
        static double[] FromCart(double[] v, double f)
        {
            double e2 = f * (2 - f);
            double lon = Math.Atan2(v[1], v[0]);
            double p = Math.Sqrt(v[0] * v[0] + v[1] * v[1]);
            double lat = Math.Atan2(v[2], p * (1 - e2));
            // Starts from the height-zero estimate and refines the latitude six times, each time
            // from the height implied by the previous value.
            for (int i = 0; i < 6; i++)
            {
                double nn = A_ / Math.Sqrt(1 - e2 * Math.Pow(Math.Sin(lat), 2));
                double h = p / Math.Cos(lat) - nn;
                lat = Math.Atan2(v[2], p * (1 - e2 * nn / (nn + h)));
            }
            return new[] { lat / Rad, lon / Rad };
        }

        /// <summary>
        /// Uses the invariant culture, so decimals always use a point, even where the local culture
        /// writes a comma.
        /// </summary>
        static string F(double v, string fmt) { return v.ToString(fmt, CultureInfo.InvariantCulture); }

        /// <summary>Opens at the same place. Google Maps uses WGS84, not Israel mercator.</summary>
        public static string GoogleUrl(double e, double n)
        {
            var g = ItmToWgs84(e, n);
            // The link takes latitude before longitude, with six decimals, so the {lon, lat}
            // result is read back to front.
            return "https://www.google.com/maps/@" + F(g[1], "0.000000") + "," + F(g[0], "0.000000") + ",300m/data=!3m1!1e3";
        }
        /// <summary>GovMap shows Israel mercator natively, which is what these points already are.</summary>
        public static int GovZoom = 9;
        public static string GovMapUrl(double e, double n)
        {
            // The easting and northing go in unchanged, rounded to whole metres.
            return "https://www.govmap.gov.il/?c=" + F(e, "0") + "," + F(n, "0") + "&z=" + GovZoom;
        }
    }
}
