/*
 * Tests the Quest.Atomic object store. They create Person and Team atoms in collections bound to a
 * Database, link them, delete them, save them as CSV tables in a zip and load them back. They also
 * check selection by link, candidate lists, collection naming, cloning and stored properties.
 * xUnit makes a new instance for each test, so every test gets its own temporary folder, which the
 * constructor creates and Dispose deletes.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Quest.Atomic;
using Xunit;

namespace Quest.Tests
{
	public class AtomicTests : IDisposable
	{
		public class Person : Atom
		{
			public string Name;
			public string Note;
			public Person Manager;
			public Team Team;
			public IAtom Friend;
			public static int Made;
			public static string Unit { get; set; }
		}

		public class Team : Atom
		{
			public string Title;
			public Person Lead;
		}

		/// <summary>Declares its collections the way a program's own database does.</summary>
		public class Db : Database
		{
			/// <summary>
			/// Both collections get the database's Binder;
			/// D1_DeleteInCollectionWithoutBinderRemovesItem shows a collection made without one.
			/// </summary>
			public AtomCollection People, Teams;

			public Db()
			{
				People = new AtomCollection(typeof(Person), Binder);
				Teams = new AtomCollection(typeof(Team), Binder);
			}
		}

		readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		public AtomicTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { Directory.Delete(dir, true); }

		static Person NewPerson(Db db, string name)
		{
			var p = (Person)db.People.New();
			p.Name = name;
			return p;
		}

		[Fact]
		public void D1_NewFillsGapsAndDeleteUnlinksAndShiftsIDs()
		{
			// No data file is named here, so nothing is read at open or written at dispose.
			using (var db = new Db { DataFileName = null })
			{
				var a = NewPerson(db, "a");
				// With only ID 1 taken, asking for ID 3 also fills the gap at 2, giving IDs 1, 2,
				// 3; asking again for an ID already held returns the existing atom.
				var c = (Person)db.People.New(3);
				Assert.Equal(new[] { 1, 2, 3 }, db.People.Select(p => p.ID));
				Assert.Same(a, db.People.New(1));
				Assert.Same(c, db.People[3]);
				// d gets ID 4, after a (1), the gap filler (2) and c (3).
				var d = (Person)db.New(db.People.Factory);
				var team = (Team)db.Teams.New();
				team.Lead = c;
				a.Manager = c;
				d.Friend = c;

				// Deleting c must clear every link to it, whichever collection or field type holds
				// it: Person.Manager, the IAtom Friend and Team.Lead.
				c.Delete();

				Assert.Null(a.Manager);
				Assert.Null(d.Friend);
				Assert.Null(team.Lead);
				Assert.Equal(0, c.ID);
				Assert.Null(c.Owner);
				// The IDs close up after the delete: d moves from 4 to 3, so the list is again 1,
				// 2, 3.
				Assert.Equal(new[] { 1, 2, 3 }, db.People.Select(p => p.ID));
				Assert.Same(d, db.People[3]);
			}
		}

		[Fact]
		public void D1_DeleteInCollectionWithoutBinderRemovesItem()
		{
			var people = new AtomCollection(typeof(Person));
			IAtom a = people.New(), b = people.New();
			a.Delete();
			Assert.Equal(new[] { b }, people);
			// b moves from ID 2 to 1 once a is gone.
			Assert.Equal(1, b.ID);
		}

		[Fact]
		public void D2_SaveLoadRoundTripThroughZipKeepsValuesAndLinks()
		{
			var zip = Path.Combine(dir, "data.zip");
			using (var db = new Db { DataFileName = zip })
			{
				// A comma, quotes and CRLF test CSV quoting; 388 expects the CRLF to come back as
				// a bare LF.
				var a = NewPerson(db, "comma, \"quote\"\r\nline");
				a.Note = "";
				var b = NewPerson(db, "b");
				var team = (Team)db.Teams.New();
				b.Manager = a;
				a.Team = team;
				b.Friend = team;
				team.Lead = b;
			}
			using (var db = new Db { DataFileName = zip })
			{
				Person a = (Person)db.People[1], b = (Person)db.People[2];
				var team = (Team)db.Teams[1];
				Assert.Equal("comma, \"quote\"\nline", a.Name);
				// An empty string and null stay distinct through the round trip: Note "" reloads
				// as "", an unset Note as null.
				Assert.Equal("", a.Note);
				Assert.Null(b.Note);
				Assert.Same(a, b.Manager);
				Assert.Same(team, a.Team);
				Assert.Same(team, b.Friend);
				Assert.Same(b, team.Lead);
				// Rows[1] is b. A link to the field's own type is stored as a bare ID ("1"), while
				// a link held by an IAtom field carries its type ("Team/1").
				var cells = Csv.LoadTable(db.GetFileName("Person.csv"), Csv.DefaultCodePage).Rows[1];
				Assert.Equal("1", cells["Manager"]);
				Assert.Equal("Team/1", cells["Friend"]);

				// A persistent URI written into the Friend cell by hand must resolve to the same
				// team once assigning DataFileName reloads the edited Person.csv.
				var uri = AtomLinkInfo.AtomPersistentUri(team);
				db.Save();
				var table = db.People.GetDataTable(db.Collections);
				table.Rows[0]["Friend"] = uri;
				Csv.SaveTable(table, db.GetFileName("Person.csv"));
				db.DataFileName = zip;
				Assert.Same(db.Teams[1], ((Person)db.People[1]).Friend);

				// A Manager cell naming a person that does not exist makes the reload throw and
				// leaves the database read-only.
				table.Rows[0]["Manager"] = "9";
				Csv.SaveTable(table, db.GetFileName("Person.csv"));
				Assert.Throws<Exception>(() => db.DataFileName = zip);
				Assert.True(db.ReadOnly);
			}
		}

		[Fact]
		public void D2_CsvWithoutByteOrderMarkUsesCodePageAndAnyCaseHeader()
		{
			var zip = Path.Combine(dir, "data.zip");
			using (var db = new Db { DataFileName = zip })
			{
				db.CodePage = 1252;
				// Headers in any case match fields. The row with id 3 gets ID 3 and the row with
				// an empty id gets ID 4; IDs 1 and 2 are filled with unnamed people, hence the two
				// leading nulls.
				var text = "id,NAME,manager\r\n3,Caf\u00e9,\r\n,\"\",3\r\n";
				File.WriteAllBytes(db.GetFileName("Person.csv"), System.Text.Encoding.GetEncoding(1252).GetBytes(text));
				db.DataFileName = zip;
				Assert.Equal(new[] { null, null, "Caf\u00e9", "" }, db.People.Select(p => ((Person)p).Name));
				Assert.Same(db.People[3], ((Person)db.People[4]).Manager);
			}
		}

		[Fact]
		public void D3_SelectByLinkFieldAndNameCandidatesAndView()
		{
			using (var db = new Db())
			{
				Person boss = NewPerson(db, "boss"), a = NewPerson(db, "a"), b = NewPerson(db, "b");
				var team = (Team)db.Teams.New();
				a.Manager = boss;
				b.Friend = boss;
				team.Lead = boss;
				var factory = db.People.Factory;
				var friend = AtomInfo.GetField(factory, "Friend", AtomInfo.FieldFlags.Linkable);

				// Without a field every link to boss counts: a through Manager, b through Friend.
				// Naming a field, even in lower case, narrows the match.
				Assert.Equal(new IAtom[] { a, b }, db.People.Select(boss));
				Assert.Equal(new IAtom[] { b }, db.People.Select(boss, friend));
				Assert.Equal(new IAtom[] { a }, db.People.Select(boss, "manager"));
				// The candidates for a's links are the other people, not a itself; Friend, typed
				// IAtom, also offers the team.
				Assert.Equal(new IAtom[] { boss, b }, db.People.SelectCandidates(a));
				Assert.Equal(new IAtom[] { boss, b, team }, a.SelectCandidates(friend));
				Assert.Equal(new IAtom[] { a, b, team }, new AtomCollectionView(db.People, db.Teams).Select(boss));
				Assert.Equal(new[] { "Name", "Note" }, AtomInfo.GetFields(factory, AtomInfo.FieldFlags.Editable).Select(f => f.Name));
				// The field list comes back in the order of the names passed, and UUID is one of
				// the fields.
				Assert.Equal(new[] { "UUID", "Name" }, AtomInfo.GetFields(factory, AtomInfo.FieldFlags.All, new[] { "UUID", "Name" }).Select(f => f.Name));
			}
		}

		[Fact]
		public void D4_CollectionNames()
		{
			Assert.Equal("Health Insurance", AtomCollection.SeparateWords("HealthInsurance", " "));
			Assert.Equal("HealthInsurances", AtomCollection.CollectionName("HealthInsurance"));
			Assert.Equal("People", AtomCollection.CollectionName("Person"));
			Assert.Equal("Humans", AtomCollection.CollectionName("Human"));
		}

		[Fact]
		public void D5_CloneSaveAsPropertiesAndEmptyDataFile()
		{
			string zip = Path.Combine(dir, "data.zip"), copy = Path.Combine(dir, "copy.zip"), empty = Path.Combine(dir, "empty.zip");
			using (var db = new Db { DataFileName = zip })
			{
				NewPerson(db, "a").Team = (Team)db.Teams.New();
				db.Properties.WriteString("View/Zoom", "2");
				db.Properties.WriteString("Gone", "x");
				db.Save();
				// Setting a property to PropertyValueUndefined removes it; the next block expects
				// the change written when the database is disposed, with no further Save.
				db.Properties.WriteString("Gone", Database.PropertyValueUndefined);
			}
			using (var db = new Db { DataFileName = zip })
			{
				Assert.Equal("2", db.Properties.ReadString("View/Zoom", null));
				Assert.Null(db.Properties.ReadString("Gone", null));
				// The clone is read-only and holds its own atoms, with links that point within the
				// clone.
				using (var clone = db.Clone<Db>())
				{
					Assert.True(clone.ReadOnly);
					var person = (Person)clone.People[1];
					Assert.NotSame(db.People[1], person);
					Assert.Equal("a", person.Name);
					Assert.Same(clone.Teams[1], person.Team);
				}
				// The dispose at the end of this block then writes to copy, which the next block
				// opens.
				db.SetOutputDataFileName(copy);
			}
			using (var db = new Db { DataFileName = copy })
				Assert.Equal("a", ((Person)db.People[1]).Name);

			// Opening a data file that does not exist must succeed, and so must opening that same
			// file again after it has been written empty.
			new Database { DataFileName = empty }.Dispose();
			new Database { DataFileName = empty }.Dispose();
		}
	}
}
