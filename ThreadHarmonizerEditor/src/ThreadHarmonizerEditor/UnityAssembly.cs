using CodeRewriter;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;

namespace ThreadHarmonizerEditor
{
	/// <summary>
	/// Unity main thread API editor window for managing API categorization and search
	/// </summary>
	internal class UnityAssembly : BaseEditorWindow
	{
		/// <summary>
		/// Rebuilt on every fold or filter; the list view's itemsSource must be reassigned whenever
		/// this reference changes.
		/// </summary>
		List<UnityDataWrapper> wrappedGroups = new List<UnityDataWrapper>();
		List<UnityClassData> filteredGroups = new List<UnityClassData>();
		/// <summary>
		/// Keyed by class name, so two classes with the same name share one fold state.
		/// </summary>
		readonly Dictionary<string, bool> foldoutStates = new Dictionary<string, bool>();

		// --- UI Construction ---

		[MenuItem("ThreadHarmonizer/UnityAPI", false, 32)]
		public static void ShowWindow()
		{
			var window = GetWindow<UnityAssembly>("UnityAPI");
			window.minSize = new Vector2(450, 400);
		}

		protected override VisualElement MakeListItem()
		{
			//setting the container layout
			var container = new VisualElement
			{
				name = "container",
				style = {
					flexDirection = FlexDirection.Row,
					alignItems = Align.Center
				}
			};

			//setting up the folding arrow
			var arrow = new Label { name = "arrow" };
			arrow.text = "▶";
			arrow.style.fontSize = 10;

			//setting up the checkbox
			var toggle = new Toggle { name = "toggle" };
			toggle.focusable = false;
			toggle.style.marginLeft = 5;
			toggle.style.marginRight = 5;

			//setting up the text on the line
			var label = new Label { name = "label" };
			label.style.flexGrow = 1;
			label.style.unityTextAlign = TextAnchor.MiddleLeft;

			//add elements to the container
			container.Add(arrow);
			container.Add(toggle);
			container.Add(label);

			//seting up event of changing checkbox without dealing of other behaivors (because of internal change view editor)
			toggle.RegisterValueChangedCallback(evt => {
				if (container.userData is UnityDataWrapper data)
				{
					// IndexOf is linear in the flat list, and a new wrapper that isn't in the list
					// yields -1.
					listView.selectedIndex = wrappedGroups.IndexOf(data);
					data.Enabled = !data.Enabled;
					UpdateButtons();
					// Rebuild refreshes every row, because the change may propagate to parent and
					// child rows.
					listView.Rebuild();
				}
			});

			//register click event
			container.AddManipulator(new Clickable(() =>
			{
				if (container.userData is UnityDataWrapper data)
				{
					listView.selectedIndex = wrappedGroups.IndexOf(data);
					if (data.IsHeader) //fold the folder
					{
						// The key exists because BuildFlatList adds every displayed header to
						// foldoutStates before rows are bound.
						foldoutStates[data.Name] = !foldoutStates[data.Name];
						BuildFlatList();
					}
					else //toogle the check box beside
					{
						// Setting value fires the changed callback above, so leaf clicks go
						// through the same enable path as checkbox clicks.
						toggle.value = !toggle.value;
					}
				}
			}));

			return container;
		}

		protected override void BindListItem(VisualElement element, int index)
		{
			var data = ((List<UnityDataWrapper>)listView.itemsSource)[index];
			element.userData = data;

			//after reload element is reused, so we need to get them again
			var arrow = element.Q<Label>("arrow");
			var toggle = element.Q<Toggle>("toggle");
			var label = element.Q<Label>("label");

			label.text = data.Name;
			toggle.SetValueWithoutNotify(data.Enabled);

			if (data.IsHeader)
			{
				arrow.text = (foldoutStates[label.text] ? "▼" : "▶");
				arrow.style.paddingLeft = 10;
			}
			else
			{
				arrow.text = string.Empty;
				// Leaf rows get a larger indent (40 vs 10) to sit under their header.
				arrow.style.paddingLeft = 40;
			}
		}

		/// <summary>
		/// Makes the scroll area of GUI and sets all methods that should be use by it
		/// </summary>
		protected override void DrawScrollArea()
		{
			// Fixed row height of 21 pixels; the list view uses it for virtualization.
			listView = new ListView(wrappedGroups, rowHeight, MakeListItem, BindListItem) { name = "list-view" };
			listView.showBorder = true;
			listView.reorderable = false;
			ApplyFilter();
		}

		/// <summary>
		/// Turns the filtered groups into a flat list
		/// </summary>
		protected override void BuildFlatList()
		{
			wrappedGroups = new List<UnityDataWrapper>();

			foreach (UnityClassData node in filteredGroups)
			{
				wrappedGroups.Add(new UnityDataWrapper(node, changeLog));

				// TryAdd gives new classes a collapsed state; only existing keys set to true
				// expand their children.
				if (!foldoutStates.TryAdd(node.ClassInfo.name, false) && foldoutStates[node.ClassInfo.name])
				{
					// Properties are listed before functions under each header. A member's header
					// state is worked out from the whole class, not from the filtered copy.
					UnityClassData owner = DataIO.unityData.Find(c => c.ClassInfo == node.ClassInfo);
					wrappedGroups.AddRange(node.Properties.Select(p => new UnityDataWrapper(p, owner, changeLog)));
					wrappedGroups.AddRange(node.Functions.Select(f => new UnityDataWrapper(f, owner, changeLog)));
				}
			}

			listView.itemsSource = wrappedGroups;
			listView.Rebuild();
		}

		/// <summary>
		/// Uses the searchbar to find specific items by their names
		/// </summary>
		protected override void ApplyFilter()
		{
			filteredGroups = new List<UnityClassData>();
			string searchLower = searchQuery.ToLower();

			if (string.IsNullOrEmpty(searchLower))
			{
				// Shares DataIO's list itself, so OnReset clearing it also empties this view until
				// refiltered.
				filteredGroups = DataIO.unityData;
				BuildFlatList();
				return;
			}

			foreach (var originalGroup in DataIO.unityData)
			{
				bool classMatches = originalGroup.ClassInfo.name.ToLower().Contains(searchLower);
				bool functionsMatch = originalGroup.Functions.Any(f => f.name.ToLower().Contains(searchLower)) || originalGroup.Properties.Any(p => p.name.ToLower().Contains(searchLower));

				// A class-name match shows all its members; otherwise only matching members are
				// kept in a shallow copy that shares the same APIItem objects.
				if (classMatches) filteredGroups.Add(originalGroup);
				else if (functionsMatch)
				{
					//if quering matches behavior function we should show it individually
					var filteredClass = new UnityClassData
					{
						ClassInfo = originalGroup.ClassInfo,
						Functions = originalGroup.Functions.FindAll(f => f.name.ToLower().Contains(searchLower)),
						Properties = originalGroup.Properties.FindAll(p => p.name.ToLower().Contains(searchLower))
					};

					filteredGroups.Add(filteredClass);
				}
			}

			BuildFlatList();
		}

		// --- Toolbar and Global Logic ---

		protected override void OnSave()
		{
			// Saving makes current values the baseline, so the pending change log is emptied.
			DataIO.SaveUnityFile();
			changeLog.Clear();
			UpdateButtons();
		}

		protected override void OnReload()
		{
			ClearChanges();
			listView.Rebuild();
			UpdateButtons();
		}

		protected void OnReset()
		{
			if (EditorUtility.DisplayDialog("Reset Settings", "All custom changes will be lost. Proceed?", "Yes", "Cancel"))
			{
				// Clearing before the rebuild makes the rebuild start from an empty list instead
				// of appending.
				DataIO.unityData.Clear();
				DataIO.RebuildUnityJSON();
				ApplyFilter();
				changeLog.Clear();
				UpdateButtons();
			}
		}

		/// <summary>
		/// Acts only on filtered items, so with a search active just the matching members change.
		/// </summary>
		protected override void SetAllItemsEnabled(bool enabled)
		{
			foreach (UnityClassData classItem in filteredGroups)
			{
				UpdateChangeLog(classItem.ClassInfo, enabled);
				foreach (APIItem prop in classItem.Properties) UpdateChangeLog(prop, enabled);
				foreach (APIItem func in classItem.Functions) UpdateChangeLog(func, enabled);
			}
			listView.Rebuild();
			UpdateButtons();
		}

		void UpdateChangeLog(APIItem item, bool newValue)
		{
			// An unchanged value is skipped so the log only tracks real changes.
			if (item.enabled == newValue) return;

			item.enabled = newValue;
			// Toggling back to the saved value removes the entry, so the log holds only items that
			// differ from disk.
			if (changeLog.Contains(item))
			{
				changeLog.Remove(item);
				return;
			}

			changeLog.Add(item);
		}

		protected override void SetAllFoldersExpanded(bool state)
		{
			// ToList copies the keys because assigning into a dictionary while enumerating its
			// keys throws.
			foreach (string header in foldoutStates.Keys.ToList()) foldoutStates[header] = state;
			BuildFlatList();
		}

		protected override string FileName { get; } = "MainThreadAPIs.json";
	}

	/// <summary>
	/// Shell of data node
	/// </summary>
	internal class UnityDataWrapper
	{
		readonly UnityClassData classItem;
		readonly APIItem childItem;
		readonly UnityClassData parentItem;
		readonly HashSet<APIItem> changeLog;

		internal bool IsHeader { get; }
		internal string Name => IsHeader ? classItem.ClassInfo.name : childItem.name;

		internal bool Enabled
		{
			get => IsHeader ? classItem.ClassInfo.enabled : childItem.enabled;
			set => SetEnabled(value);
		}

		/// <summary>
		/// A header wrapper has no childItem, so child-only paths must never run for it.
		/// </summary>
		internal UnityDataWrapper(UnityClassData _classItem, HashSet<APIItem> changeLog)
		{
			IsHeader = true;
			classItem = _classItem;
			this.changeLog = changeLog;
		}

		internal UnityDataWrapper(APIItem _childItem, UnityClassData _parentItem, HashSet<APIItem> changeLog)
		{
			IsHeader = false;
			childItem = _childItem;
			parentItem = _parentItem;
			this.changeLog = changeLog;
		}

		void SetEnabled(bool value)
		{
			if (IsHeader)
			{
				UpdateChangeLog(classItem.ClassInfo, value);
				PropagateEnabledDown(value);
			}
			else
			{
				UpdateChangeLog(childItem, value);
				PropagateUpward(value);
			}
		}

		void PropagateEnabledDown(bool state)
		{
			foreach (APIItem func in classItem.Functions) UpdateChangeLog(func, state);
			foreach (APIItem prop in classItem.Properties) UpdateChangeLog(prop, state);
		}

		void PropagateUpward(bool state)
		{
			// Enabling any child forces the class header on.
			if (state) //if one child is enabled
			{
				UpdateChangeLog(parentItem.ClassInfo, true);
				return;
			}

			bool anyFuncEnabled = parentItem.Functions.Any(f => f.enabled);
			bool anyPropEnabled = parentItem.Properties.Any(f => f.enabled);

			// The header is turned off only once every property and function is off.
			if (!anyFuncEnabled && !anyPropEnabled) UpdateChangeLog(parentItem.ClassInfo, false); //if no child explict toggle this
		}

		void UpdateChangeLog(APIItem item, bool newValue)
		{
			if (item.enabled == newValue) return;

			item.enabled = newValue;
			if (changeLog.Contains(item))
			{
				changeLog.Remove(item);
				return;
			}

			changeLog.Add(item);
		}
	}
}
