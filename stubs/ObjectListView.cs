// Stands in for the ObjectListView library (BrightIdeasSoftware), which no registry here serves:
// list views in virtual mode whose columns show the model property named by their AspectName,
// and a tree list whose rows expand through the getters its owner gives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace BrightIdeasSoftware
{
	public class OLVColumn : ColumnHeader
	{
		public string AspectName { get; set; }

		public bool FillsFreeSpace { get; set; }

		public bool Groupable { get; set; }

		public string HeaderImageKey { get; set; }

		public bool Hideable { get; set; }

		public bool IsEditable { get; set; }

		public bool IsTileViewColumn { get; set; }

		public string GetStringValue(object model)
		{
			// AspectName names one property here, read by reflection, and an unknown name shows as
			// empty, while ObjectListView itself also follows dotted paths such as a property of a
			// property.
			var property = model.GetType().GetProperty(AspectName);
			return property == null ? "" : Convert.ToString(property.GetValue(model, null));
		}
	}

	public class ObjectListView : ListView, ISupportInitialize
	{
		protected readonly List<object> Rows = new List<object>();

		public ObjectListView()
		{
			AllColumns = new List<OLVColumn>();
			// Every list is virtual in this stub, while ObjectListView itself fills an ordinary
			// ListView and leaves virtual mode to VirtualObjectListView.
			VirtualMode = true;
		}

		public List<OLVColumn> AllColumns { get; private set; }

		public string EmptyListMsg { get; set; }

		public object SelectedObject
		{
			get { return SelectedIndices.Count == 0 ? null : Rows[SelectedIndices[0]]; }
		}

		public virtual void SetObjects(IEnumerable models)
		{
			SelectedIndices.Clear();
			Rows.Clear();
			Rows.AddRange(models.Cast<object>());
			VirtualListSize = Rows.Count;
			Invalidate();
		}

		public virtual void AddObject(object model)
		{
			if (Rows.Contains(model))
				return;
			Rows.Add(model);
			VirtualListSize = Rows.Count;
		}

		public virtual void RefreshObject(object model)
		{
			int index = Rows.IndexOf(model);
			if (index >= 0)
				RedrawItems(index, index, false);
		}

		protected override void OnRetrieveVirtualItem(RetrieveVirtualItemEventArgs e)
		{
			object model = Rows[e.ItemIndex];
			e.Item = new ListViewItem(Columns.Cast<OLVColumn>().Select(c => c.GetStringValue(model)).ToArray()) { Tag = model };
		}

		protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
		{
			e.DrawDefault = true;
		}

		protected override void OnDrawItem(DrawListViewItemEventArgs e)
		{
			e.DrawDefault = true;
		}

		protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
		{
			e.DrawDefault = true;
		}

		void ISupportInitialize.BeginInit()
		{
		}

		void ISupportInitialize.EndInit()
		{
		}
	}

	/// <summary>
	/// Rows are the roots with the children of every expanded row below it, indented; a double
	/// click expands or collapses a row.
	/// </summary>
	public class TreeListView : ObjectListView
	{
		public delegate bool CanExpandGetterDelegate(object model);

		public delegate IEnumerable ChildrenGetterDelegate(object model);

		private readonly List<object> _roots = new List<object>();
		private readonly List<int> _depths = new List<int>();
		private readonly HashSet<object> _expanded = new HashSet<object>();

		public CanExpandGetterDelegate CanExpandGetter { get; set; }

		public ChildrenGetterDelegate ChildrenGetter { get; set; }

		public IEnumerable Roots
		{
			get { return _roots; }
			set { SetObjects(value); }
		}

		public override void SetObjects(IEnumerable models)
		{
			_roots.Clear();
			_roots.AddRange(models.Cast<object>());
			Rebuild();
		}

		public override void AddObject(object model)
		{
			if (!_roots.Contains(model))
				_roots.Add(model);
			Rebuild();
		}

		/// <summary>
		/// Reads the children again, since an expanded row may have gained some.
		/// </summary>
		public override void RefreshObject(object model)
		{
			if (Rows.Contains(model))
				Rebuild();
		}

		public void ToggleExpansion(object model)
		{
			if (!_expanded.Remove(model) && CanExpandGetter(model))
				_expanded.Add(model);
			Rebuild();
		}

		/// <summary>
		/// Keeps the selected model selected wherever its row moves.
		/// </summary>
		private void Rebuild()
		{
			object selected = SelectedObject;
			SelectedIndices.Clear();
			Rows.Clear();
			_depths.Clear();
			foreach (object root in _roots)
				Add(root, 0);
			VirtualListSize = Rows.Count;
			if (Rows.Contains(selected))
				SelectedIndices.Add(Rows.IndexOf(selected));
			Invalidate();
		}

		private void Add(object model, int depth)
		{
			Rows.Add(model);
			_depths.Add(depth);
			if (_expanded.Contains(model))
			{
				foreach (object child in ChildrenGetter(model))
					Add(child, depth + 1);
			}
		}

		protected override void OnRetrieveVirtualItem(RetrieveVirtualItemEventArgs e)
		{
			base.OnRetrieveVirtualItem(e);
			object model = Rows[e.ItemIndex];
			// The tree is shown as indented text with a bracketed marker, where TreeListView
			// itself draws expand glyphs and connecting lines.
			string glyph = !CanExpandGetter(model) ? "   " : _expanded.Contains(model) ? "[-] " : "[+] ";
			e.Item.Text = new string(' ', _depths[e.ItemIndex] * 4) + glyph + e.Item.Text;
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			if (SelectedObject != null)
				ToggleExpansion(SelectedObject);
		}
	}
}
