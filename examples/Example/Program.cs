using System;
using System.IO;
using System.Text;
using Explorer.Engine;
using Explorer.Model;
using ICSharpCode.SharpZipLib.Zip;

namespace Example
{
    /// <summary>
    /// Shows the library parts that no window reaches. Usage: Example [zip [member]].
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string zip = args.Length > 0 ? args[0] : MakeZip(Path.Combine(Path.GetTempPath(), "example.zip"));
            string member = args.Length > 1 ? args[1] : @"Z:\docs\readme.txt";
            ShowZip(zip, member);
        }

        static string MakeZip(string path)
        {
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                zip.PutNextEntry(new ZipEntry("docs/readme.txt"));
                byte[] text = Encoding.UTF8.GetBytes("Hello from inside the zip.");
                zip.Write(text, 0, text.Length);
            }
            return path;
        }

        /// <summary>
        /// Explorer: the zip is mounted as drive Z: through Reader, listed, and one file in it read.
        /// </summary>
        static void ShowZip(string zip, string member)
        {
            Reader reader = new Reader();
            reader.FileSystem = new ZipFileSystem('Z', zip);
            Console.WriteLine("{0} as Z:", zip);
            List(reader, @"Z:\");
            using (TextReader text = reader.CreateTextReader(member))
                Console.WriteLine("{0}: {1}", member, text.ReadLine());
            reader.FileSystem = null;
        }

        static void List(Reader reader, string folder)
        {
            foreach (string file in reader.GetFiles(folder))
                Console.WriteLine("  {0} ({1} bytes)", file, reader.GetFileInfo(file).Size);
            foreach (string subfolder in reader.GetDirectories(folder))
            {
                Console.WriteLine("  {0}\\", subfolder);
                List(reader, subfolder);
            }
        }
    }
}
