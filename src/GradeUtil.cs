using System;
using System.Collections.Generic;
using System.Globalization;

namespace GradeCalc
{
    static class GradeUtil
    {
        /// <summary>Two decimals with a point in any culture: 5.5 → "5.50".</summary>
        public static string Fmt(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

        /// <summary>One grade as short text that TryParse reads back: "6", "5.5".</summary>
        public static string FmtGrade(double g) { return g.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>
        /// One number, with a decimal point or a decimal comma, so "5,20" and "5.20" are the same.
        /// </summary>
        public static bool TryNum(string s, out double v)
        {
            v = 0;
            if (s == null) return false;
            return double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// A list of grades split on white space. Blank text is a valid empty list; any token that
        /// is not a number from 2 to 6 makes the whole list invalid.
        /// </summary>
        public static bool TryParse(string text, out List<double> grades)
        {
            grades = new List<double>();
            if (string.IsNullOrWhiteSpace(text)) return true;
            foreach (string t in text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                double g;
                if (!TryNum(t, out g) || g < 2 || g > 6) return false;
                grades.Add(g);
            }
            return true;
        }

        public static double Sum(List<double> l) { double s = 0; foreach (double g in l) s += g; return s; }
    }

    /// <summary>Предмет с оценки, които се четат, за статистиката.</summary>
    class SubStat : Subject
    {
        public int N { get { return Grades.Count; } }
        public double Sum { get { return GradeUtil.Sum(Grades); } }
    }
}
