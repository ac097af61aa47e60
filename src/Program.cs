using System;
using System.Configuration;
using System.Windows.Forms;
using Quest.Atomic;
using Quest.Atomic.Graph2D;

namespace Quest
{
	public static class Program
	{
		/// <summary>
		/// The first argument names the data file; none opens an empty database. An argument that
		/// starts with "/" or "-" is read as a switch, so give the file as a relative path.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			string[] args = CommandLine.Args;
			ConsoleHelper.Run(new MainForm(args.Length > 0 ? args[0] : null));
		}
	}

	/// <summary>
	/// The program's record: a person and the person's manager.
	/// </summary>
	public class Human : Atom
	{
		public string Name;
		public Human Manager;
	}

	/// <summary>
	/// Holds the Human records, kept as Human.csv in the data file.
	/// </summary>
	public class HumanDatabase : Database
	{
		public HumanDatabase()
		{
			new AtomCollection(typeof(Human), Binder);
		}
	}

	/// <summary>
	/// Shows a Human as a node labelled by Name, and its Manager as an arrow. Create the database
	/// first: a new Binder clears the factory cache that the template is keyed by.
	/// </summary>
	public class HumanGraphBuilder : GraphBuilder
	{
		public HumanGraphBuilder()
		{
			Graph = new Graph();
			NodeTemplate template = AddTemplate(typeof(Human), new[] { "Name" });
			ModifyLayout(template["Manager"].EdgeLayout, ArrowStyle.Normal);
		}
	}
}
