using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Mol;
using BaseLibS.Ms.Fasta;
using BaseLibS.Param;
using BaseLibS.Util;

namespace DorleRaPLib.AndromedaConf
{
	/// <summary>
	/// Edits the specificities of a modification as text: sites joined by commas, each site in brackets with its
	/// neutral losses and diagnostic peaks, e.g. "[S,NL,H3PO4,p,H(3) O(4) P],[T]".
	/// </summary>
	public class SpecificityControl : TextBox
	{
		/// <summary>
		/// The sites of a specificity text, without their brackets. A text without brackets is read as single
		/// sites separated by commas.
		/// </summary>
		public static string[] SplitSpecs(string s)
		{
			if (string.IsNullOrWhiteSpace(s))
			{
				return new string[0];
			}
			if (s.IndexOf('[') < 0)
			{
				return s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
			}
			var specs = new List<string>();
			int start = -1;
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '[')
				{
					start = i + 1;
				}
				else if (s[i] == ']' && start >= 0)
				{
					specs.Add(s.Substring(start, i - start).Trim());
					start = -1;
				}
			}
			return specs.ToArray();
		}

		/// <summary>
		/// The blocks that follow the residue in the comma-separated parts of one site: a tag and three entries each
		/// (name, short name, composition). A last block with fewer than four entries throws.
		/// </summary>
		public static IEnumerable<string[]> GetBlocks(string[] parts)
		{
			for (int i = 1; i < parts.Length; i += 4)
			{
				if (i + 3 >= parts.Length)
				{
					throw new ArgumentException("A neutral loss or diagnostic peak needs a tag, a name, a short name and a composition.");
				}
				yield return new[] {parts[i].Trim(), parts[i + 1].Trim(), parts[i + 2].Trim(), parts[i + 3].Trim()};
			}
		}
	}

	/// <summary>The specificities of a modification, edited as text in a SpecificityControl.</summary>
	[Serializable]
	public class SpecificityParam : Parameter<string>
	{
		[NonSerialized]
		private SpecificityControl control;

		public SpecificityParam(string name, string value) : base(name, value)
		{
		}

		public override string StringValue
		{
			get { return Value; }
			set { Value = value; }
		}

		public override void SetValueFromControl()
		{
			Value = control.Text;
		}

		public override void UpdateControlFromValue()
		{
			control.Text = Value;
		}

		public override object CreateControl()
		{
			return control = new SpecificityControl {Text = Value, Width = 250};
		}
	}

	/// <summary>The cleavage specificities of a protease, one per line.</summary>
	[Serializable]
	public class EnzymeParam : Parameter<string[]>
	{
		[NonSerialized]
		private TextBox control;

		public EnzymeParam(string name, string[] value) : base(name, value)
		{
		}

		public override void SetValueFromControl()
		{
			Value = control.Text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
		}

		public override void UpdateControlFromValue()
		{
			control.Lines = Value;
		}

		public override object CreateControl()
		{
			return control = new TextBox {Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 80, Width = 120, Lines = Value};
		}
	}

	/// <summary>A taxonomy ID, shown with the scientific name the taxonomy gives it.</summary>
	[Serializable]
	public class TaxonomyParam : Parameter<int>
	{
		[NonSerialized]
		private TextBox box;
		[NonSerialized]
		private Label nameLabel;

		public TaxonomyParam(string name, int value) : base(name, value)
		{
		}

		public override void SetValueFromControl()
		{
			if (Parser.TryInt(box.Text, out int id))
			{
				Value = id;
			}
			nameLabel.Text = GetName(Value);
		}

		public override void UpdateControlFromValue()
		{
			box.Text = Value < 0 ? "" : Value.ToString();
			nameLabel.Text = GetName(Value);
		}

		private static string GetName(int id)
		{
			return TaxonomyItems.GetTaxonomyItems().taxId2Item.TryGetValue(id, out TaxonomyItem item) ? item.GetScientificName() : "";
		}

		public override object CreateControl()
		{
			var panel = new FlowLayoutPanel {AutoSize = true, WrapContents = false, Margin = new Padding(0)};
			box = new TextBox {Width = 80};
			nameLabel = new Label {AutoSize = true, Margin = new Padding(3, 6, 3, 3)};
			panel.Controls.Add(box);
			panel.Controls.Add(nameLabel);
			return panel;
		}
	}

	/// <summary>The five rules that parse a FASTA header: identifier, description, taxonomy, variation, modification.</summary>
	[Serializable]
	public class ParseRulesParam : Parameter<string[]>
	{
		private static readonly string[] ruleNames = {"Identifier", "Description", "Taxonomy", "Variation", "Modification"};
		[NonSerialized]
		private TextBox[] boxes;

		public ParseRulesParam(string name, string[] value) : base(name, value)
		{
		}

		public override void SetValueFromControl()
		{
			Value = boxes.Select(b => b.Text).ToArray();
		}

		public override void UpdateControlFromValue()
		{
			for (int i = 0; i < boxes.Length; i++)
			{
				boxes[i].Text = i < Value.Length ? Value[i] : "";
			}
		}

		public override object CreateControl()
		{
			var table = new TableLayoutPanel {ColumnCount = 2, AutoSize = true, Margin = new Padding(0)};
			boxes = new TextBox[ruleNames.Length];
			for (int i = 0; i < ruleNames.Length; i++)
			{
				boxes[i] = new TextBox {Width = 200};
				table.Controls.Add(new Label {Text = ruleNames[i], AutoSize = true, Anchor = AnchorStyles.Left}, 0, i);
				table.Controls.Add(boxes[i], 1, i);
			}
			return table;
		}
	}

	/// <summary>A chemical composition with the monoisotopic mass it gives, which follows the text.</summary>
	public class CompositionControl : UserControl
	{
		private readonly TextBox box = new TextBox {Width = 200};
		private readonly Label massLabel = new Label {AutoSize = true, Margin = new Padding(3, 6, 3, 3)};

		public CompositionControl()
		{
			var panel = new FlowLayoutPanel {Dock = DockStyle.Fill, WrapContents = false};
			panel.Controls.Add(box);
			panel.Controls.Add(massLabel);
			Controls.Add(panel);
			Height = 28;
			Width = 320;
			box.TextChanged += (s, e) =>
			{
				OnTextChanged(e);
				try
				{
					massLabel.Text = Parser.ToString(ChemElements.GetMassFromComposition(box.Text));
				}
				catch (ArgumentException)
				{
					massLabel.Text = "?";
				}
			};
		}

		public string Composition
		{
			get { return box.Text; }
			set { box.Text = value ?? ""; }
		}

		public string MassLabel
		{
			get { return massLabel.Text; }
			set { massLabel.Text = value; }
		}
	}
}
