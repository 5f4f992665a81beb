/*
 * Converts between geographic latitude and longitude in degrees and Transverse Mercator northing
 * and easting in metres, for the fixed projections listed in Projections. Each public call looks
 * up that projection's parameters. GetProjection then uses define_tmprojection to turn them into a
 * tmprojection holding radians, flattening, eccentricity and the meridian arc at the origin
 * latitude. The private geod_tm or tm_geod overload evaluates the series expansions, with
 * meridian_arc and foot_point_lat supplying the forward and inverse meridian distance. Nothing is
 * cached: the struct is rebuilt on every call, so conversions share no mutable state, and the
 * public methods take latitude before longitude and northing before easting while the private
 * overloads take them the other way round.
 */
using System;
using System.Collections.Generic;

namespace DaldaLia
{
    // converted source code from https://www.linz.govt.nz/regulatory/20159 from Ruby to C# ... sure there are better ways
    public static class GPSConvert
    {
        /// <summary>
        /// Each member needs an entry in Projections, otherwise GetProjection throws
        /// KeyNotFoundException.
        /// </summary>
        public enum Projection
        {
            NZTM,
            MGA55
        }

        /// <summary>
        /// Working parameters of one projection, with angles in radians and lengths in metres;
        /// define_tmprojection fills the derived fields f, e2, ep2 and om.
        /// </summary>
        private struct tmprojection
        {
            public double a;       // radius
            public double rf;      // inverse flattening rf= 1/f
            public double f;       // flattening
            public double e2;      // eccentricity2

            /// <summary>
            /// Second eccentricity squared, e2 / (1 - e2).
            /// </summary>
            public double ep2;

            public double falsee;
            public double falsen;  // false easting and northing (m)
            public double meridian; // Central Meridian
            /// <summary>
            /// Meridian arc length from the equator to orglat; geod_tm subtracts it and tm_geod
            /// adds it back, so northings are measured from the origin latitude.
            /// </summary>
            public double om;
            public double orglat;  // origin latitude
            public double scalef;  // scale factor at centre meridian

            /// <summary>
            /// GetProjection always passes 1.0, so coordinates stay in metres.
            /// </summary>
            public double utom;    // units -> m factor e.g. 1000.0
        }

        /// <summary>
        /// Dividing degrees by this converts them to radians; multiplying radians by it converts
        /// back.
        /// </summary>
        private static double rad2deg = 57.29577951308232; //    # 180/Math::PI
        private static double TWOPI = 2 * Math.PI;

        /// <summary>
        /// Per-projection parameters: A semi-major axis in metres, RF inverse flattening, CM
        /// central meridian and OLAT origin latitude in degrees, SF central scale factor, FE and FN
        /// false easting and northing in metres. The two entries share the same ellipsoid values
        /// and differ only in CM and FE.
        /// </summary>
        private static Dictionary<Projection, Dictionary<string, double>> Projections = new Dictionary<Projection, Dictionary<string, double>>()
        {
            {
                Projection.NZTM,
                new Dictionary<string, double> {
                    { "A", 6378137d },
                    { "RF", 298.257222101d },
                    { "CM", 173d },
                    { "OLAT", 0d },
                    { "SF", 0.9996d },
                    { "FE", 1600000d },
                    { "FN", 10000000d },
                }
            },
            {
                Projection.MGA55,
                new Dictionary<string, double> {
                    { "A", 6378137d },
                    { "RF", 298.257222101d },
                    { "CM", 147d },
                    { "OLAT", 0d },
                    { "SF", 0.9996d },
                    { "FE", 500000d },
                    { "FN", 10000000d }
                }
            }
        };

        /// <summary>
        /// Forward conversion: lt and ln are degrees, and n and e receive metres, with their
        /// incoming values ignored. At the origin, e.g. NZTM with lt 0 and ln 173, dlon and the
        /// meridian arc are both 0, so e = 1600000 and n = 10000000.
        /// </summary>
        public static void geod_tm(Projection myProj, double lt, double ln, ref double n, ref double e)
        {
            tmprojection tm = GetProjection(myProj);

            ln /= rad2deg;
            lt /= rad2deg;
            geod_tm(tm, ln, lt, ref e, ref n);
        }

        /// <summary>
        /// Inverse conversion; the incoming lt and ln are ignored and the results come back in
        /// degrees. NZTM's false origin e = 1600000, n = 10000000 gives y = 0, a footpoint of 0 and
        /// x = 0, so lt = 0 and ln = 173.
        /// </summary>
        public static void tm_geod(Projection myProj, double n, double e, ref double lt, ref double ln)
        {
            tmprojection tm = GetProjection(myProj);

            tm_geod(tm, e, n, ref ln, ref lt);

            ln = ln * rad2deg;
            lt = lt * rad2deg;
        }

        /// <summary>
        /// Builds a projection from raw parameters; cm and lto must already be in radians.
        /// </summary>
        private static tmprojection define_tmprojection(
               double a,
               double rf,
               double cm,
               double sf,
               double lto,
               double fe,
               double fn,
               double utom)
        {
            tmprojection tm = new tmprojection();

            tm.meridian = cm;
            tm.scalef = sf;
            tm.orglat = lto;
            tm.falsee = fe;
            tm.falsen = fn;
            tm.utom = utom;

            double f;

            // An inverse flattening of 0 is treated as a sphere, giving f, e2 and ep2 of 0 instead
            // of dividing by zero. With rf = 298.257222101, f is about 0.0033528 and e2 = 2f - f²
            // about 0.0066944.
            if (rf != 0.0)
            {
                f = 1.0 / rf;
            }
            else
            {
                f = 0.0;
            }

            tm.a = a;
            tm.rf = rf;
            tm.f = f;
            tm.e2 = 2.0 * f - f * f;
            tm.ep2 = tm.e2 / (1.0 - tm.e2);

            // Must follow the assignments of a and e2, because meridian_arc reads them from the
            // struct it is passed.
            tm.om = meridian_arc(tm, tm.orglat);

            return (tm);
        }

        /// <summary>
        /// Inverse of meridian_arc: turns a meridian distance m in metres into the footpoint
        /// latitude in radians. n1 is f / (2 - f), and g is the meridian length per radian, so sig
        /// = m / g is the rectifying latitude that the sine series then corrects.
        /// </summary>
        private static double foot_point_lat(tmprojection tm, double m) /* returns sigma*/
        {
            double n;

            double temp = tm.f;
            double a = tm.a;
            double n1 = temp / (2.0 - temp);
            double n2 = n1 * n1;
            double n3 = n1 * n2;
            double n4 = n2 * n2;

            double g = a * (1.0 - n1) * (1.0 - n2) * (1 + 9.0 * n2 / 4.0 + 225.0 * n4 / 64.0);
            double sig = m / g;

            n = sig + (3.0 * n1 / 2.0 - 27.0 * n3 / 32.0) * Math.Sin(2.0 * sig)
                    + (21.0 * n2 / 16.0 - 55.0 * n4 / 32.0) * Math.Sin(4.0 * sig)
                    + (151.0 * n3 / 96.0) * Math.Sin(6.0 * sig)
                    + (1097.0 * n4 / 512.0) * Math.Sin(8.0 * sig);

            return n;
        }

        /*
         * Given the latitude and longitude of a point, return the
         * x and y co-ordinates
         */
        private static void geod_tm(tmprojection tm, double ln, double lt, ref double ce, ref double cn)
        {
            double falsen = tm.falsen;
            double falsee = tm.falsee;
            double scalef = tm.scalef;
            double e2 = tm.e2;
            double a = tm.a;

            double cm = tm.meridian;
            double om = tm.om;
            double utom = tm.utom;


            // Difference from the central meridian, wrapped into [-π, π] by whole turns; for
            // example ln = -179° with cm = 173° gives -352°, which becomes 8°.
            double dlon = ln - cm;

            while (dlon > Math.PI)
            {
                dlon -= 2.0 * Math.PI;
            }
            while (dlon < -Math.PI)
            {
                dlon += 2.0 * Math.PI;
            }

            // Meridian distance from the equator to the point's latitude.
            double m = meridian_arc(tm, lt);

            double slat = Math.Sin(lt);
            double w = 1.0 - e2 * slat * slat;
            // n is the prime-vertical radius and rho the meridional radius of curvature; nu2 is
            // their ratio.
            double n = a / Math.Sqrt(w);
            double rho = n * (1.0 - e2) / w;
            double nu2 = n / rho;

            double clat = Math.Cos(lt);
            // The square of dlon · cos(lat), which is the step of the nested polynomials below.
            double dlon_cl3 = dlon * clat * (dlon * clat);

            // Tangent of latitude, which grows without bound towards the poles.
            double slat_clat = slat / clat;
            double slat_clat2 = slat_clat * slat_clat;
            double slat_clat4 = slat_clat2 * slat_clat2;
            double slat_clat6 = slat_clat2 * slat_clat4;

            double z = (nu2 - slat_clat2) / 6.0;
            double z2 = (((4.0 * (1.0 - 6.0 * slat_clat2) * nu2 + (1.0 + 8.0 * slat_clat2)) * nu2 - 2.0 * slat_clat2) * nu2 + slat_clat4) / 120.0;
            double z3 = (61.0 - 479.0 * slat_clat2 + 179.0 * slat_clat4 - slat_clat6) / 5040.0;

            // Easting series in odd powers of dlon · cos(lat), scaled and then shifted by the
            // false easting.
            double x = scalef * n * dlon * clat * (((z3 * dlon_cl3 + z2) * dlon_cl3 + z) * dlon_cl3 + 1.0);
            ce = x / utom + falsee;


            // z, z2 and z3 are reused for the northing series.
            z = 0.5;
            z2 = ((4.0 * nu2 + 1.0) * nu2 - slat_clat2) / 24.0;
            z3 = ((((8.0 * (11.0 - 24.0 * slat_clat2) * nu2 - 28.0 * (1.0 - 6.0 * slat_clat2)) * nu2 + (1.0 - 32.0 * slat_clat2)) * nu2 - 2.0 * slat_clat2) * nu2 + slat_clat4) / 720.0;
            double z4 = (1385.0 - 3111.0 * slat_clat2 + 543.0 * slat_clat4 - slat_clat6) / 40320.0;
            double y = n * (slat / clat) * ((((z4 * dlon_cl3 + z3) * dlon_cl3 + z2) * dlon_cl3 + z) * dlon_cl3);
            // Adds the meridian distance measured from the origin latitude before scaling and
            // applying the false northing.
            y += m - om;
            cn = y * scalef / utom + falsen;
        }

        /// <summary>
        /// Converts CM and OLAT from degrees to radians before building the struct; a member
        /// missing from Projections throws KeyNotFoundException.
        /// </summary>
        private static tmprojection GetProjection(Projection myProj)
        {
            Dictionary<string, double> projection = Projections[myProj];
            return define_tmprojection(projection["A"],
                                    projection["RF"],
                                    projection["CM"] / rad2deg,
                                    projection["SF"],
                                    projection["OLAT"] /rad2deg,
                                    projection["FE"],
                                    projection["FN"],
                                    1.0);
        }

        /// <summary>
        /// Meridian distance in metres from the equator to latitude lt, using a series in e2, e2²
        /// and e2³ held in n1, n2 and n3. The function is odd in lt, so southern latitudes give
        /// negative distances and lt = 0 gives 0.
        /// </summary>
        private static double meridian_arc(tmprojection tm, double lt)/* lt is in radians */
        {
            double branch;

            double e2 = tm.e2;
            double a = tm.a;

            double n1 = e2;
            double n2 = n1 * e2;
            double n3 = n2 * e2;

            double c0 = 1.0 - n1 / 4.0 - 3.0 * n2 / 64.0 - 5.0 * n3 / 256.0;
            double c2 = 3.0 / 8.0 * (n1 + n2 / 4.0 + 15.0 * n3 / 128.0);
            double c4 = 15.0 / 256.0 * (n2 + 3.0 * n3 / 4.0);
            double c6 = 35.0 * n3 / 3072.0;

            branch = a * (c0 * lt - c2 * Math.Sin(2.0 * lt) + c4 * Math.Sin(4.0 * lt) - c6 * Math.Sin(6.0 * lt));

            return branch;
        }

        private static void tm_geod(tmprojection tm, double ce, double cn, ref double ln, ref double lt)
        {
            double falsen = tm.falsen;
            double falsee = tm.falsee;
            double scalef = tm.scalef;

            double e2 = tm.e2;
            double a = tm.a;
            double cm = tm.meridian;
            double om = tm.om;
            double utom = tm.utom;


            // Undoes the false northing and scale factor and adds om back, giving the distance
            // from the equator that foot_point_lat needs.
            double y = (cn - falsen) * utom / scalef + om;

            double sig = foot_point_lat(tm, y);

            double slat1 = Math.Sin(sig);
            double clat1 = Math.Cos(sig);
            double w1 = 1.0 - e2 * slat1 * slat1;
            double n = a / Math.Sqrt(w1);
            double rho1 = n * (1.0 - e2) / w1;
            double nu1 = n / rho1;
            double x = (ce - falsee) * utom;

            // Easting offset divided by the scaled prime-vertical radius at the footpoint; d and
            // its square drive both series below.
            double d = x / (n * scalef);
            double d2 = d * d;

            double t1 = slat1 / clat1;
            double t12 = t1 * t1;
            double t14 = t12 * t12;
            double z = 0.5;
            double z2 = ((-4.0 * nu1 + 9.0 * (1.0 - t12)) * nu1 + 12.0 * t12) / 24.0;
            double z3 = ((((8.0 * (11.0 - 24.0 * t12) * nu1 -
                    12.0 * (21.0 - 71.0 * t12)) * nu1 +
                    15.0 * ((15.0 * t12 - 98.0) * t12 + 15.0)) * nu1 +
                    180.0 * ((-3.0 * t12 + 5.0) * t12)) * nu1 +
                    360.0 * t14) / 720.0;
            double z4 = (((1575.0 * t12 + 4095.0) * t12 + 3633.0) * t12 + 1385.0) / 40320.0;

            // Latitude is the footpoint latitude minus a correction that vanishes when x = 0.
            lt = sig + t1 * d * x / (scalef * rho1) * (((z4 * d2 - z3) * d2 + z2) * d2 - z);

            z = 1.0;
            z2 = (nu1 + 2.0 * t12) / 6.0;
            z3 = (((-4.0 * (1.0 - 6.0 * t12) * nu1 +
                    (9.0 - 68.0 * t12)) * nu1 + 72.0 * t12) * nu1 + 24 * t14) / 120.0;

            z4 = (((720.0 * t12 + 1320.0) * t12 + 662.0) * t12 + 61) / 5040;
            // With z = 1 the leading term is cm + d / cos(sig); the result is not wrapped into
            // [-π, π].
            ln = cm - (d / clat1) * ((((z4 * d2 - z3) * d2 + z2) * d2 - z));
        }
    }
}
