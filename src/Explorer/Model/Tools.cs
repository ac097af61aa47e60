/*
 * Static helpers for backslash-style paths and for sorting Entry items by kind and then by name or
 * date.
 */
using System;

namespace Explorer.Model
{
    public class Tools
    {
        /// <summary>
        /// Формат даты 0001-01-01 присваивается папкам.
        /// </summary>
        public static bool DateTimeValid(DateTime date)
        {
            // Any date in year 1 counts as absent, not only the exact minimum.
            return (date.Year != 1);
        }

        /// <summary>
        /// "\dir" and "C:\x" are absolute, while "C:x" and "dir\x" are not.
        /// </summary>
        public static bool IsAbsolutePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            return (path.StartsWith("\\") || path.IndexOf(":\\") == 1);
        }

        /// <summary>
        /// Orders by the numeric kind first and then by name, ignoring case.
        /// </summary>
        public static int NameCompare(Entry x, Entry y)
        {
            int i = Convert.ToInt32(x.Kind) - Convert.ToInt32(y.Kind);
            if (i == 0)
            {
                return string.Compare(x.Name, y.Name, true);
            }
            else return i;
        }

        /// <summary>
        /// Within one kind, newer dates come first and valid dates come before absent ones. Two
        /// absent dates compare equal.
        /// </summary>
        public static int DateCompare(Entry x, Entry y)
        {
            int i = Convert.ToInt32(x.Kind) - Convert.ToInt32(y.Kind);
            if (i == 0)
            {
                bool xvalid = Tools.DateTimeValid(x.LastWriteTime);
                bool yvalid = Tools.DateTimeValid(y.LastWriteTime);
                if (xvalid && yvalid)
                    return -DateTime.Compare(x.LastWriteTime, y.LastWriteTime);
                if (xvalid)
                    return -1;
                if (yvalid)
                    return 1;
                return 0;
            }
            else
                return i;
        }

        /// <summary>
        /// Преобразование нормального имени в имя, вводимое в поле "Файл или папка".
        /// </summary>
        public static string FolderNameToFileName(string path)
        {
            // "C:\dir\" gives "C:\dir", while a drive root such as "C:\" keeps its backslash.
            if (string.IsNullOrEmpty(path))
                return "";
            if (path.EndsWith("\\") && !path.EndsWith(":\\"))
                return path.Substring(0, path.Length - 1);
            else
                return path;
        }

        /// <summary>
        /// Преобразование нормального имени папки в корректное имя, с "\" в конце.
        /// </summary>
        public static string FileNameToFolderName(string path)
        {
            // "C:\dir" gives "C:\dir\".
            if (string.IsNullOrEmpty(path))
                return "";
            if (!path.EndsWith("\\"))
                return path + "\\";
            else
                return path;
        }

        /// <summary>
        /// Разделить полное имя пути на каталог (с "\" в конце) и имя файла.
        /// </summary>
        public static void Split(string fileName, out string path, out string name)
        {
            // A drive root such as "C:\" becomes the name with an empty path. "C:\dir\a.txt" gives
            // path "C:\dir\" and name "a.txt".
            if (fileName.EndsWith(":\\"))
            {
                path = "";
                name = fileName;
                return;
            }
            int index = fileName.LastIndexOf('\\');
            if (index < 0)
            {
                path = "";
                name = fileName;
            }
            else
            {
                path = fileName.Substring(0, index + 1);
                name = fileName.Substring(index + 1);
            }
        }
    }
}
