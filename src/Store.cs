using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace GradeCalc
{
    /// <summary>Един запазен предмет: името и оценките така, както са написани.</summary>
    public class SubjectData
    {
        public string Name = "";
        public string Grades = "";
    }

    /// <summary>Всичко, което се пази между две стартирания.</summary>
    public class AppData
    {
        public List<SubjectData> Subjects = new List<SubjectData>();
        public double Goal = 5.5;
        // "auto" follows the system, "light" and "dark" are fixed.
        public string ThemeMode = "auto";
        public bool WinAccent = true;
    }

    /// <summary>
    /// Keeps Data as JSON in LocalAppData\GradeCalc, next to the browser profile. While NoPersist
    /// is set (the demo), Save writes nothing.
    /// </summary>
    static class Store
    {
        public static AppData Data = new AppData();
        public static bool NoPersist;

        static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GradeCalc", "data.json");
            }
        }

        /// <summary>With no file yet, the defaults stay.</summary>
        public static void Load()
        {
            Data = File.Exists(FilePath)
                ? new JavaScriptSerializer().Deserialize<AppData>(File.ReadAllText(FilePath))
                : new AppData();
        }

        public static void Save()
        {
            if (NoPersist) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(Data));
        }
    }
}
