// Stands in for ICSharpCode.TextEditor, which no registry here serves: a rich text box that shows
// its text, read-only while its document is, with keywords coloured under "SQL" highlighting.
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ICSharpCode.TextEditor.Document;

namespace ICSharpCode.TextEditor.Document
{
	public enum IndentStyle
	{
		None
	}

	public class DefaultDocument
	{
		private readonly RichTextBox _textArea;

		internal DefaultDocument(RichTextBox textArea)
		{
			_textArea = textArea;
		}

		public bool ReadOnly
		{
			get { return _textArea.ReadOnly; }
			set { _textArea.ReadOnly = value; }
		}
	}
}

namespace ICSharpCode.TextEditor
{
	public class TextEditorControl : UserControl
	{
		private static readonly Regex SqlKeywords = new Regex(@"\b(SELECT|INSERT|INTO|UPDATE|DELETE|SET|VALUES|FROM|WHERE|JOIN|INNER|LEFT|OUTER|ON|AND|OR|NOT|NULL|IS|IN|LIKE|AS|ORDER|GROUP|BY|HAVING|TOP|DISTINCT|EXEC|EXECUTE|DECLARE|BEGIN|END|IF|ELSE|CREATE|ALTER|DROP|TABLE|PROCEDURE|FUNCTION|RETURNS?|CROSS|APPLY|UNION|CASE|WHEN|THEN)\b", RegexOptions.IgnoreCase);
		private readonly RichTextBox _textArea = new RichTextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = new Font(FontFamily.GenericMonospace, 10) };
		private Regex _keywords;

		public TextEditorControl()
		{
			Controls.Add(_textArea);
			Document = new DefaultDocument(_textArea);
		}

		public DefaultDocument Document { get; private set; }

		/// <summary>
		/// Only stored here; the library's editor uses it to indent new lines, and its enum also
		/// has Auto and Smart.
		/// </summary>
		public IndentStyle IndentStyle { get; set; }

		public bool IsReadOnly
		{
			get { return Document.ReadOnly; }
			set { Document.ReadOnly = value; }
		}

		/// <summary>
		/// Only stored here; the library's editor draws a vertical ruler when this is set.
		/// </summary>
		public bool ShowVRuler { get; set; }

		public override string Text
		{
			get { return _textArea.Text; }
			set
			{
				_textArea.Text = value;
				Highlight();
			}
		}

		/// <summary>
		/// Only "SQL" is known; any other name shows plain text.
		/// </summary>
		public void SetHighlighting(string name)
		{
			_keywords = name == "SQL" ? SqlKeywords : null;
			Highlight();
		}

		private void Highlight()
		{
			_textArea.SelectAll();
			_textArea.SelectionColor = ForeColor;
			if (_keywords != null)
			{
				foreach (Match keyword in _keywords.Matches(_textArea.Text))
				{
					_textArea.Select(keyword.Index, keyword.Length);
					_textArea.SelectionColor = Color.Blue;
				}
			}
			_textArea.Select(0, 0);
		}
	}
}
