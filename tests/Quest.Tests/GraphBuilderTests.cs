/*
 * Tests a GraphBuilder subclass over an in-memory Database that holds Person and Team records.
 * Each test fills a Db, turns its records into nodes and edges through Build or builder.Add, and
 * then checks the results against the record fields. The checks cover labels and layouts,
 * clipboard copy and paste, linking and unlinking, and deletion. The Builder constructor registers
 * the templates that the later assertions rely on. Build adds the whole database first and then
 * calibrates the graph on a real Graphics. Records are created only through the collections' New,
 * so each one belongs to db.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Quest.Atomic;
using Quest.Atomic.Graph2D;
using Xunit;
using Graph = Quest.Atomic.Graph2D.Graph;

namespace Quest.Tests
{
	public class GraphBuilderTests
	{
		/// <summary>
		/// Holds two text fields and an int. It also has three link fields: Manager and Mentor
		/// point at a Person, and Team points at a Team. In G1 each link field that is set yields
		/// one edge.
		/// </summary>
		public class Person : Atom
		{
			public string Name, Note;
			public int Age;
			public Person Manager, Mentor;
			public Team Team;
		}

		public class Team : Atom
		{
			public string Title, Code;
		}

		/// <summary>
		/// Gives each record type its own AtomCollection on the Database's Binder. Tests reach a
		/// collection's Factory to look up templates and fields.
		/// </summary>
		public class Db : Database
		{
			public AtomCollection People, Teams;

			public Db()
			{
				People = new AtomCollection(typeof(Person), Binder);
				Teams = new AtomCollection(typeof(Team), Binder);
			}
		}

		/// <summary>Registers its templates the way a program's builder does, after the Database exists.</summary>
		class Builder : GraphBuilder
		{
			/// <summary>
			/// Person nodes show Name, Note and Team on yellow with blue text. The Manager edge is
			/// relabelled "reports to" and drawn red with a generalization arrow. The Mentor edge
			/// is dashed. Team shows only Title and keeps its default colors, which G1 reads as a
			/// white background.
			/// </summary>
			public Builder()
			{
				Graph = new Graph();
				var person = AddTemplate(typeof(Person), new[] { "Name", "Note", "Team" }, Color.Yellow);
				ModifyLayout(person.NodeLayout, LayoutAttribute.Text, Color.Blue);
				person["Manager"].DisplayLabel = "reports to";
				ModifyLayout(person["Manager"].EdgeLayout, Color.Red);
				ModifyLayout(person["Manager"].EdgeLayout, ArrowStyle.Generalization);
				ModifyLayout(person["Mentor"].EdgeLayout, LayoutAttribute.Line, DashStyle.Dash);
				AddTemplate(typeof(Team), new[] { "Title" });
			}
		}

		/// <summary>
		/// Creating the record through People.New makes it part of db. The note defaults to null,
		/// and a null field adds no label line, as Boss's label in G1 shows.
		/// </summary>
		static Person NewPerson(Db db, string name, string note = null)
		{
			var p = (Person)db.People.New();
			p.Name = name;
			p.Note = note;
			return p;
		}

		/// <summary>
		/// Records must be added before Calibrate so there are nodes to measure. The 1x1 bitmap
		/// exists only to supply a Graphics and is disposed right after.
		/// </summary>
		static Builder Build(Db db)
		{
			var builder = new Builder();
			builder.Add(db);
			using (var bitmap = new Bitmap(1, 1))
			using (var canvas = Graphics.FromImage(bitmap))
				builder.Graph.Calibrate(canvas);
			return builder;
		}

		/// <summary>
		/// Wraps nodes, in the order given, in the collection type that ClipboardHelper and
		/// Linkable take.
		/// </summary>
		static Quest.Graph2D.NodeCollectionBase List(params Quest.Graph2D.Node[] nodes)
		{
			var list = new Quest.Graph2D.NodeCollectionBase();
			foreach (var node in nodes)
				list.Add(node);
			return list;
		}

		[Fact]
		public void G1_BuildFromDatabaseWithTemplatesAndUpdateRelabels()
		{
			using (var db = new Db())
			{
				var team = (Team)db.Teams.New();
				team.Title = "Red";
				Person boss = NewPerson(db, "Boss"), ann = NewPerson(db, "Ann", "new");
				boss.Team = team;
				ann.Manager = boss;
				ann.Mentor = boss;
				var builder = Build(db);
				var graph = builder.Graph;

				// Ann has no Team, so her lines are Name and Note. Boss has no Note, so his are
				// Name and the team's Title. In Label, the line that starts a group is written
				// with a leading "+", giving "Boss\n+Red".
				Assert.Equal(new[] { "Ann", "new" }, graph[ann].GetLabelLines());
				Assert.True(graph[ann].GetIsLabelGroupStart(1));
				Assert.Equal("Boss\n+Red", graph[boss].Label);
				Assert.Equal(Color.Blue, ((SolidBrush)graph[ann].Layout.TextStyle).Color);
				Assert.Equal(Color.Yellow, ((SolidBrush)graph[ann].Layout.BackgroundStyle).Color);
				Assert.Equal(Color.White, ((SolidBrush)graph[team].Layout.BackgroundStyle).Color);

				// Only three link fields are set: Ann's Manager, Ann's Mentor and Boss's Team.
				// Every other link field is null and adds no edge.
				Assert.Equal(3, graph.Edges.Count);
				var manager = graph.Edges.Find(graph[ann], "Manager", graph[boss]);
				var mentor = graph.Edges.Find(graph[ann], "Mentor", graph[boss]);
				var teamEdge = graph.Edges.Find(graph[boss], "Team", graph[team]);
				Assert.Equal("reports to", manager.Label);
				// Colors are compared by ARGB because Color equality also weighs whether a color
				// is a named one.
				Assert.Equal(Color.Red.ToArgb(), manager.Layout.LineStyle.Color.ToArgb());
				Assert.Equal(Quest.Graph2D.ArrowStyle.Generalization, manager.Layout.ToArrowStyle);
				Assert.Equal(DashStyle.Dash, mentor.Layout.LineStyle.DashStyle);
				// Mentor's layout changed only its dash style, so its pen keeps the default black.
				Assert.Equal(Color.Black.ToArgb(), mentor.Layout.LineStyle.Color.ToArgb());
				Assert.Equal(DashStyle.Solid, teamEdge.Layout.LineStyle.DashStyle);
				Assert.Equal("Team", teamEdge.Label);
				// Manager and Mentor both hold a Person: siblings, drawn as one fan of two.
				Assert.Equal(Quest.Graph2D.EdgeSiblingMode.Auto, manager.SiblingMode);
				Assert.Equal(Quest.Graph2D.EdgeSiblingMode.None, teamEdge.SiblingMode);
				// Manager and Mentor both run from Ann to Boss, so they share one fan of 2. The
				// Team edge stands alone with a fan of 1.
				Assert.Equal(2, manager.Fan.Count);
				Assert.Equal(1, teamEdge.Fan.Count);

				// Update returns true when the label changes. A second call, with nothing new in
				// the record, returns false.
				ann.Name = "Anna";
				Assert.True(builder.Update(graph[ann]));
				Assert.Equal("Anna\n+new", graph[ann].Label);
				Assert.False(builder.Update(graph[ann]));
			}
		}

		[Fact]
		public void G2_FilterFindsNodeByRecordFieldsNotInLabel()
		{
			using (var db = new Db())
			{
				var team = (Team)db.Teams.New();
				team.Title = "Red";
				team.Code = "X7-b";
				var ann = NewPerson(db, "Ann");
				ann.Age = 42;
				var graph = Build(db).Graph;
				// Select matches record values without regard to case, including fields the label
				// does not show. "x7" finds Code "X7-b", and "42" finds Age.
				Assert.Equal(new[] { graph[team] }, graph.Nodes.Select("x7"));
				Assert.Equal(new[] { graph[ann] }, graph.Nodes.Select("ANN"));
				Assert.Equal(new[] { graph[ann] }, graph.Nodes.Select("42"));
				Assert.Empty(graph.Nodes.Select("zz"));
			}
		}

		[Fact]
		public void G6_CopyPasteMakesNewRecordsWithValuesAndLinksBetweenCopies()
		{
			using (var db = new Db())
			{
				Person boss = NewPerson(db, "Boss"), ann = NewPerson(db, "Ann", "line1\nline2"), bob = NewPerson(db, "Bob");
				ann.Manager = bob;
				ann.Age = 42;
				bob.Manager = boss;
				var builder = Build(db);
				var graph = builder.Graph;
				graph[ann].Position = new Point(10, 0);
				graph[bob].Position = new Point(30, 20);
				graph[bob].Pin = true;

				// Boss is left out of the copy, so Bob's copy must keep pointing at the original
				// Boss.
				var text = ClipboardHelper.Serialize(graph, List(graph[ann], graph[bob]));
				Assert.True(ClipboardHelper.CanDeserialize(text));
				// A text whose Nodes list is empty is not accepted as pasteable.
				Assert.False(ClipboardHelper.CanDeserialize("{\"Nodes\":[]}"));
				var part = ClipboardHelper.Deserialize(db, text);
				// The originals sit at (10,0) and (30,20), so their midpoint is (20,10). Pasting
				// at (100,50) shifts both by (80,40), giving (90,40) and (110,60).
				var pasted = builder.Add(new Point(100, 50), part, db);

				// Three originals plus two copies make 5 records.
				Assert.Equal(5, db.People.Count);
				Assert.Equal(2, pasted.Count);
				// The copies are sorted by name because the pasted order is not what is being
				// tested.
				var copies = pasted.Cast<Node>().Select(n => (Person)n.Data).OrderBy(p => p.Name).ToList();
				Person annCopy = copies[0], bobCopy = copies[1];
				Assert.Equal(new[] { "Ann", "Bob" }, copies.Select(p => p.Name));
				Assert.Equal("line1\nline2", annCopy.Note);
				Assert.Equal(42, annCopy.Age);
				Assert.NotSame(ann, annCopy);
				// Ann's Manager is remapped from Bob to Bob's copy because Bob was copied too.
				Assert.Same(bobCopy, annCopy.Manager);
				Assert.Same(boss, bobCopy.Manager);
				Assert.NotNull(graph.Edges.Find(graph[annCopy], "Manager", graph[bobCopy]));
				Assert.Equal(new Point(90, 40), graph[annCopy].Position);
				Assert.Equal(new Point(110, 60), graph[bobCopy].Position);
				Assert.True(graph[bobCopy].Pin);

				// Convert builds the part straight from the graph, with no text. LinkedMirror
				// points back at the source records. Bob is not selected, so he comes back as a
				// neighbour reached through Ann's Manager link.
				var converted = ClipboardHelper.Convert(db, graph, List(graph[ann]));
				Assert.Same(ann, converted.Nodes.Single().LinkedMirror);
				Assert.Same(bob, converted.Nodes.Single().Links["Manager"].LinkedMirror);
				Assert.Same(bob, converted.Neighbours.Single().LinkedMirror);
			}
		}

		[Fact]
		public void G7_LinkUnlinkDeleteAndConfiguredPositions()
		{
			using (var db = new Db())
			{
				var team = (Team)db.Teams.New();
				Person ann = NewPerson(db, "Ann"), bob = NewPerson(db, "Bob");
				bob.Manager = ann;
				// The Configuration is set before Add, so the stored position is applied when
				// Ann's node is made.
				var builder = new Builder { Configuration = new GraphBuilderConfiguration() };
				builder.Configuration.SetPosition(ann, new Point(5, 6));
				builder.Add(db);
				var graph = builder.Graph;
				Assert.Equal(new Point(5, 6), graph[ann].Position);

				// Team has no link field of its own, so it cannot link to a list of teams.
				// Linkable still answers true for the People factory, whose records hold a Team
				// field.
				Assert.True(builder.Linkable(graph[ann], graph[team]));
				Assert.False(builder.Linkable(graph[team], List(graph[team])));
				Assert.True(builder.Linkable(graph[team], db.People.Factory));
				Assert.False(builder.Linked(graph[ann], graph[team]));
				// With true, Linked writes the field and returns the new edges. With false it
				// clears the field, and the edge goes, and it returns null.
				var edges = builder.Linked(graph[ann], graph[team], true);
				Assert.Same(team, ann.Team);
				Assert.Same(graph[team], edges.Single().To);
				Assert.True(builder.Linked(graph[ann], graph[team]));
				Assert.Null(builder.Linked(graph[ann], graph[team], false));
				Assert.Null(ann.Team);
				Assert.Null(graph.Edges.Find(graph[ann], "Team", graph[team]));

				var annNode = graph[ann];
				// Delete removes the record from db and empties the node's Data. It also drops the
				// node's edges and clears Bob's Manager, which pointed at Ann.
				builder.Delete(annNode);
				Assert.Null(annNode.Data);
				Assert.DoesNotContain(annNode, graph.Nodes);
				Assert.Empty(graph.Edges);
				Assert.Equal(new IAtom[] { bob }, db.People);
				Assert.Null(bob.Manager);
			}
		}

		[Fact]
		public void G1_TemplateStoredAgainTakesItsFieldEditsAndNotThePassedOnes()
		{
			using (var db = new Db())
			{
				Person ann = NewPerson(db, "Ann"), bob = NewPerson(db, "Bob");
				ann.Manager = bob;
				var builder = new Builder();
				var factory = db.People.Factory;
				// Storing the template back makes the builder keep its own instance. Later edits
				// made through builder[factory] count, and edits to the passed object do not.
				var passed = builder[factory];
				builder[factory] = passed;
				builder[factory]["Manager"].DisplayLabel = "boss";
				passed["Manager"].DisplayLabel = "old";
				builder.Add(db);
				Assert.Equal("boss", builder.Graph.Edges.Find(builder.Graph[ann], "Manager", builder.Graph[bob]).Label);
			}
		}

		[Fact]
		public void G6_PasteKeepsLinksBetweenCopiesThatPointAtEachOther()
		{
			using (var db = new Db())
			{
				Person ann = NewPerson(db, "Ann"), bob = NewPerson(db, "Bob");
				ann.Manager = bob;
				bob.Manager = ann;
				var builder = Build(db);
				var graph = builder.Graph;
				// Ann and Bob point at each other. Their copies must point at each other as well,
				// so 2 original and 2 new edges make 4.
				var part = ClipboardHelper.Convert(db, graph, List(graph[ann], graph[bob]));
				builder.Add(Point.Empty, part, db);
				Assert.Equal(4, graph.Edges.Count);
			}
		}

		[Fact]
		public void G1_LabelsOfRecordsLinkedInACycleThroughNameFieldsEnd()
		{
			using (var db = new Db())
			{
				Person ann = NewPerson(db, "Ann"), bob = NewPerson(db, "Bob");
				ann.Manager = bob;
				bob.Manager = ann;
				var builder = new Builder();
				var template = builder[db.People.Factory];
				// Manager becomes a label field. Each record's label then names its manager, and
				// the cycle between the two is followed only one step.
				template.FieldNames = new[] { "Name", "Manager" };
				builder[db.People.Factory] = template;
				builder.Add(db);
				Assert.Equal("Ann\n+Bob", builder.Graph[ann].Label);
				Assert.Equal("Bob\n+Ann", builder.Graph[bob].Label);
			}
		}

		[Fact]
		public void G6_PasteAfterCutRelinksNeighboursOnlyInEmptyFields()
		{
			using (var db = new Db())
			{
				Person ann = NewPerson(db, "Ann"), cid = NewPerson(db, "Cid"), dan = NewPerson(db, "Dan");
				cid.Manager = ann;
				dan.Manager = ann;
				var builder = Build(db);
				var graph = builder.Graph;
				// Ann is serialized before the delete, so her text outlives the record.
				var text = ClipboardHelper.Serialize(graph, List(graph[ann]));
				builder.Delete(graph[ann]);
				Assert.Null(cid.Manager);
				// Dan's emptied Manager is set to Cid, using the field looked up with its Linkable
				// flag.
				Assert.True(builder.Update(dan, AtomInfo.GetField(db.People.Factory, "Manager", AtomInfo.FieldFlags.Linkable), cid));
				Assert.NotNull(graph.Edges.Find(graph[dan], "Manager", graph[cid]));

				// The pasted copy of Ann is linked back only where a neighbour's field is empty.
				// Cid's Manager was cleared and takes the copy, while Dan's already holds Cid and
				// keeps it.
				var annCopy = ((Node)builder.Add(Point.Empty, ClipboardHelper.Deserialize(db, text), db).Single()).Data;
				Assert.Same(annCopy, cid.Manager);
				Assert.NotNull(graph.Edges.Find(graph[cid], "Manager", graph[annCopy]));
				Assert.Same(cid, dan.Manager);
			}
		}

		[Fact]
		public void G7_LinkingAnotherTargetMovesTheEdgeUnlessLinksArePreserved()
		{
			using (var db = new Db())
			{
				Team red = (Team)db.Teams.New(), blue = (Team)db.Teams.New();
				var ann = NewPerson(db, "Ann");
				ann.Team = red;
				var builder = Build(db);
				var graph = builder.Graph;
				// The fourth argument keeps existing links. Ann's Team already holds Red, so
				// nothing changes and null comes back.
				Assert.Null(builder.Linked(graph[ann], graph[blue], true, true));
				Assert.Same(red, ann.Team);
				builder.Linked(graph[ann], graph[blue], true);
				Assert.Same(blue, ann.Team);
				Assert.Same(graph[blue], graph.Edges.Single().To);
				// Unlinking a target the field does not hold changes nothing.
				Assert.Null(builder.Linked(graph[ann], graph[red], false));
				Assert.Same(blue, ann.Team);
				Assert.Single(graph.Edges);
			}
		}
	}
}
