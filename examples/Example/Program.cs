/*
 * Makes a small zip in the temp folder when no zip is given. It mounts the zip as drive Z: through
 * a Reader, lists it recursively and prints the first line of one member. It then prints a
 * one-clause Prolog database and writes a two-node GraphML file to the temp folder. Main calls
 * MakeZip only when there are no arguments, then ShowZip (which uses List), then
 * ShowPrologAndGraphML.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Explorer.Engine;
using Explorer.Model;
using ICSharpCode.SharpZipLib.Zip;
using Prolog.Memory;
using Structure.Graph2D.GraphML;
using GraphML = Structure.Graph2D.IO;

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
            // The default member uses the outer form "Z:\..." with backslashes, and names the
            // entry "docs/readme.txt" that MakeZip writes.
            string member = args.Length > 1 ? args[1] : @"Z:\docs\readme.txt";
            ShowZip(zip, member);
            ShowPrologAndGraphML(Path.Combine(Path.GetTempPath(), "example.graphml"));
        }

        static string MakeZip(string path)
        {
            // Leaving the using block ends the archive and closes the file before the path is
            // handed to Reader.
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
            // TreeMappedFileSystem notes that Reader calls Open on every assignment, so the zip's
            // indexes are built here.
            reader.FileSystem = new ZipFileSystem('Z', zip);
            Console.WriteLine("{0} as Z:", zip);
            List(reader, @"Z:\");
            using (TextReader text = reader.CreateTextReader(member))
                Console.WriteLine("{0}: {1}", member, text.ReadLine());
            // Clearing the property detaches the zip from the reader; FileSystemBase closes a file
            // system when its last reference is released.
            reader.FileSystem = null;
        }

        /// <summary>
        /// Prolog: a clause printed as Prolog text. Structure: a two-node graph written as GraphML.
        /// </summary>
        static void ShowPrologAndGraphML(string graphFile)
        {
            var db = new Database();
            var head = new Functor("likes", 2); head[0] = new Functor("alice"); head[1] = new Functor("bob");
            // The body is the conjunction ','(knows, true), so the clause reads likes(alice, bob)
            // :- knows, true.
            var body = new Functor(",", 2); body[0] = new Functor("knows"); body[1] = new Functor("true");
            var clause = new Functor(":-", 2); clause[0] = head; clause[1] = body;
            db.Append(clause);
            Console.Write(db);

            var graph = new GraphML.Graph();
            using (var writer = new Writer(graphFile))
            {
                // The header must be opened before any node or edge is written.
                writer.Open(new GraphML.GraphHeader(graph));
                writer.Write(new GraphML.Node(graph) { Id = 1, Text = "Alice", Font = SystemFonts.DefaultFont });
                writer.Write(new GraphML.Node(graph) { Id = 2, Text = "Bob", Font = SystemFonts.DefaultFont });
                // The edge names its ends by the Ids 1 and 2 given to the nodes above, so these
                // must match.
                writer.Write(new GraphML.Edge(graph) { SourceId = 1, TargetId = 2 });
            }
            Console.WriteLine("GraphML written to {0}", graphFile);
        }

        static void List(Reader reader, string folder)
        {
            foreach (string file in reader.GetFiles(folder))
                Console.WriteLine("  {0} ({1} bytes)", file, reader.GetFileInfo(file).Size);
            foreach (string subfolder in reader.GetDirectories(folder))
            {
                Console.WriteLine("  {0}\\", subfolder);
                // Recursion lists each subfolder depth-first, right after its own name.
                List(reader, subfolder);
            }
        }
    }
}
