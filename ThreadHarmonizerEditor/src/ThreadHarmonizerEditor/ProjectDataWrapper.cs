/*
 * Builds a tree of list rows over project script items, where header rows stand for folders. Each
 * node adds itself to its parent's children when it is built, so parents must be created first.
 * Turning on a header turns on its whole subtree. After any change, each header above recomputes
 * its own flag from its children. Every flip goes into a change log that all nodes share. A row is
 * visible only when it passes the search filter and every ancestor is visible and expanded.
 */
using CodeRewriter;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreadHarmonizerEditor
{
	/// <summary>
	/// Shell of data node, which support recursivly process other elements
	/// </summary>
	internal class ProjectDataWrapper
	{
		/// <summary>
		/// Each nesting level adds this much to the arrow indent.
		/// </summary>
		const int DefaultGap = 20;

		readonly ProjectDataWrapper parent;
		readonly List<ProjectDataWrapper> childItems = new List<ProjectDataWrapper>();
		/// <summary>
		/// The set is shared by all nodes of one tree, and an item's membership flips on each
		/// change.
		/// </summary>
		readonly HashSet<APIItem> changeLog;

		bool layoutFoldout;
		/// <summary>
		/// Starts true, so a new node is hidden only by a collapsed or hidden parent.
		/// </summary>
		bool matchesFilter = true;

		internal readonly int ArrowGap;
		internal bool IsHeader { get; }
		internal bool Visible { get; private set; }
		internal ProjectScriptItem ClassItem { get; }
		internal ProjectDataWrapper Parent => parent;
		internal IReadOnlyList<ProjectDataWrapper> ChildItems => childItems;

		internal bool Foldout
		{
			get => layoutFoldout;
			set
			{
				if (layoutFoldout == value) return;
				layoutFoldout = value;
				RefreshVisibilityRecursive();
			}
		}

		internal bool Enabled
		{
			get => ClassItem.enabled;
			set => SetEnabled(value);
		}

		ProjectDataWrapper(ProjectScriptItem classItem, ProjectDataWrapper parent, bool isHeader, bool foldout, HashSet<APIItem> changeLog)
		{
			ClassItem = classItem ?? throw new ArgumentNullException(nameof(classItem));
			this.parent = parent;
			this.changeLog = changeLog ?? throw new ArgumentNullException(nameof(changeLog));
			IsHeader = isHeader;
			layoutFoldout = foldout;
			// For example, a root header gets 10 and a root item gets 20. A header under that root
			// header gets 10+20+0=30, and an item under it gets 30+20+10=60.
			ArrowGap = parent == null ? 10 + (isHeader ? 0 : 10) : parent.ArrowGap + DefaultGap + (isHeader ? 0 : 10);

			if (parent != null) parent.childItems.Add(this);
			// Reads the parent's current state, so a child added under a collapsed parent starts
			// hidden.
			RefreshOwnVisibility();
		}

		internal ProjectDataWrapper(ProjectScriptItem classItem, ProjectDataWrapper parent, HashSet<APIItem> changeLog)
			: this(classItem, parent, false, false, changeLog) { }

		/// <summary>
		/// Folder row: a header over an item of its own. It starts expanded, because BuildFlatList
		/// leaves out the scripts under a collapsed folder.
		/// </summary>
		internal ProjectDataWrapper(bool enabled, string name, ProjectDataWrapper parent, HashSet<APIItem> changeLog)
			: this(new ProjectScriptItem { name = name, enabled = enabled }, parent, true, true, changeLog) { }

		void SetEnabled(bool value)
		{
			if (IsHeader) SetSubtreeEnabled(value);
			else SetOwnEnabled(value);

			// Ancestors update after the subtree has changed, so they see the final child values.
			parent?.RefreshEnabledFromChildrenUpwards();
		}

		void SetSubtreeEnabled(bool value)
		{
			SetOwnEnabled(value);
			foreach (var child in childItems) child.SetSubtreeEnabled(value);
		}

		public void SetOwnEnabled(bool value)
		{
			if (ClassItem.enabled == value) return;

			ClassItem.enabled = value;
			UpdateChangeLog();
		}

		void RefreshEnabledFromChildrenUpwards()
		{
			if (IsHeader)
			{
				// A header with no children, or with all of them off, becomes disabled.
				bool hasEnabledChild = childItems.Any(c => c.Enabled);
				if (ClassItem.enabled != hasEnabledChild)
				{
					ClassItem.enabled = hasEnabledChild;
					UpdateChangeLog();
				}
			}
			// Keeps climbing even when this node did not change.
			parent?.RefreshEnabledFromChildrenUpwards();
		}

		void UpdateChangeLog()
		{
			// Remove returns false when the item is absent. An item flipped twice therefore drops
			// out, and the set holds only items flipped an odd number of times.
			if (!changeLog.Remove(ClassItem)) changeLog.Add(ClassItem);
		}

		void RefreshVisibilityRecursive()
		{
			RefreshOwnVisibility();
			foreach (var child in childItems) child.RefreshVisibilityRecursive();
		}

		void RefreshOwnVisibility()
		{
			// Root nodes are hidden only by the filter.
			bool parentAllowsVisibility = parent == null || (parent.Visible && parent.layoutFoldout);
			Visible = matchesFilter && parentAllowsVisibility;
		}

		internal bool ApplyFilter(string filter)
		{
			if (string.IsNullOrWhiteSpace(filter))
			{
				matchesFilter = true;
				foreach (var child in childItems) child.ApplyFilter(filter);
				RefreshVisibilityRecursive();
				return true;
			}

			bool selfMatches = ContainsIgnoreCase(ClassItem.name, filter) || ContainsIgnoreCase(ClassItem.FilePath, filter);
			bool childMatches = false;

			// No short-circuit is used, so every child updates its own match state.
			foreach (var child in childItems) if (child.ApplyFilter(filter)) childMatches = true;

			// Ancestors of a match stay listed, so the match can be reached.
			matchesFilter = selfMatches || childMatches;
			RefreshVisibilityRecursive();
			return matchesFilter;
		}

		/// <summary>
		/// Null or empty text never matches.
		/// </summary>
		static bool ContainsIgnoreCase(string text, string value) =>
			!string.IsNullOrEmpty(text) && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
	}
}
