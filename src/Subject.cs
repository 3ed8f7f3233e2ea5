/*
 * Holds a subject's name and entered grades; Avg returns their arithmetic mean, or 0 when there
 * are none.
 */
using System.Collections.Generic;

namespace GradeCalc
{
    /// <summary>Предмет с въведените оценки.</summary>
    public class Subject
    {
        public string Name;
        public List<double> Grades = new List<double>();
        public double Avg
        {
            get { double s = 0; foreach (double g in Grades) s += g; return Grades.Count == 0 ? 0 : s / Grades.Count; }
        }
    }
}
