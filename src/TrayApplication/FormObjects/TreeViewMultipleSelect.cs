using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace TrayApplication.FormObjects
{
	/// <summary>
	/// A TreeView whose SelectedNodes holds every selected node: a click selects one node,
	/// Ctrl+click adds or removes one. Selected nodes are highlighted.
	/// </summary>
	public class TreeViewMultipleSelect : TreeView
	{
		private ArrayList _selectedNodes = new ArrayList();

		public ArrayList SelectedNodes
		{
			get
			{
				return _selectedNodes;
			}
			set
			{
				Highlight(false);
				_selectedNodes = value ?? new ArrayList();
				Highlight(true);
			}
		}

		protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
		{
			base.OnNodeMouseClick(e);
			if (e.Button != MouseButtons.Left)
			{
				return;
			}
			Highlight(false);
			if ((ModifierKeys & Keys.Control) == 0)
			{
				_selectedNodes.Clear();
				_selectedNodes.Add(e.Node);
			}
			else if (_selectedNodes.Contains(e.Node))
			{
				_selectedNodes.Remove(e.Node);
			}
			else
			{
				_selectedNodes.Add(e.Node);
			}
			Highlight(true);
		}

		/// <summary>
		/// The tree's own single selection is kept off: SelectedNodes alone says what is selected.
		/// </summary>
		protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
		{
			base.OnBeforeSelect(e);
			e.Cancel = true;
		}

		private void Highlight(bool selected)
		{
			foreach (TreeNode node in _selectedNodes)
			{
				node.BackColor = selected ? SystemColors.Highlight : BackColor;
				node.ForeColor = selected ? SystemColors.HighlightText : ForeColor;
			}
		}
	}
}
