/*
 * Shows project scripts as a folder tree flattened into one ListView, where each row is a
 * ProjectDataWrapper for either a folder header or a script. BuildFlatList turns the file paths in
 * DataIO.plainProjectData into folder and script rows in wrappedGroups. ApplyFilter then copies
 * the rows that match the query and are visible into filteredGroups, which the ListView shows. Row
 * toggles and the bulk actions change the wrappers' enabled flags. The wrappers are handed the
 * shared changeLog, and Save and Reload act on it.
 */
namespace ThreadHarmonizerEditor
{

    using UnityEngine;
    using UnityEngine.UIElements;
    using UnityEditor;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using CodeRewriter;

    internal class ProjectAssembly : BaseEditorWindow
    {
        #region State

        protected override string FileName { get; } = "ProjectRefiner.json";
        private List<ProjectDataWrapper> wrappedGroups = new();

        // Cached filtered view — only rebuilt on search or rebuild
        private readonly List<ProjectDataWrapper> filteredGroups = new();

        #endregion

        #region EditorWindow Lifecycle

        protected override void OnEnable()
        {
            // Called before base.OnEnable, because the base builds the list, which reads
            // DataIO.plainProjectData.
            DataIO.EnsureInitializedAsync();
            
            // Call base to handle root clearing, stylesheet loading, scroll area, and reset changeLog
            base.OnEnable();
        }

        #endregion

        #region List Item Factory

        protected override VisualElement MakeListItem()
        {
            var container = new VisualElement
            {
                name = "container",
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center
                }
            };

            var arrow = new Label { name = "arrow", text = "▶" };
            arrow.style.fontSize = 10;

            var toggle = new Toggle
            {
                name = "toggle",
                focusable = false,
                style = { marginLeft = 5, marginRight = 5 }
            };

            var label = new Label
            {
                name = "label",
                style = { flexGrow = 1, unityTextAlign = TextAnchor.MiddleLeft }
            };

            container.Add(arrow);
            container.Add(toggle);
            container.Add(label);

            toggle.RegisterValueChangedCallback(evt =>
            {
                // Callbacks read the item from container.userData, which BindListItem sets, so a
                // recycled row acts on the item it currently shows.
                if (container.userData is not ProjectDataWrapper item) return;

                // IndexOf gives -1 when the item is not in the filtered list, which clears the
                // selection.
                listView.selectedIndex = filteredGroups.IndexOf(item);

                // The flag is flipped rather than copied from evt.newValue. The two agree because
                // BindListItem sets the toggle without notifying, so toggle and flag start out
                // equal.
                item.Enabled = !item.Enabled;
                UpdateButtons();
                listView.Rebuild();
            });

            container.AddManipulator(new Clickable(() =>
            {
                if (container.userData is not ProjectDataWrapper item) return;
                listView.selectedIndex = filteredGroups.IndexOf(item);

                if (item.IsHeader)
                {
                    item.Foldout = !item.Foldout;
                    ApplyFilter();
                    return;
                }

                // Setting the value fires the toggle callback above, so clicking a script row
                // takes the same path as clicking its toggle.
                toggle.value = !toggle.value;
            }));

            return container;
        }

        protected override void BindListItem(VisualElement element, int index)
        {
            // After the first ApplyFilter, itemsSource is filteredGroups, so index counts rows of
            // the filtered list, not wrappedGroups.
            var item = ((List<ProjectDataWrapper>)listView.itemsSource)[index];

            element.userData = item;

            var arrow = element.Q<Label>("arrow");
            var toggle = element.Q<Toggle>("toggle");
            var label = element.Q<Label>("label");

            label.text = item.ClassItem.name;
            toggle.SetValueWithoutNotify(item.Enabled);
            // Script rows keep this padding with an empty arrow, so they stay indented under their
            // folder.
            arrow.style.paddingLeft = item.ArrowGap;

            if (item.IsHeader)
            {
                arrow.text = item.Foldout ? "▼" : "▶";
            }
            else
            {
                arrow.text = "";
            }
        }

        #endregion

        #region UI Helpers

        protected override void DrawScrollArea()
        {
            listView = new ListView(
                wrappedGroups,
                rowHeight,
                MakeListItem,
                BindListItem)
            {
                name = "list-view",
                showBorder = true,
                reorderable = false,
            };

            // BuildFlatList replaces wrappedGroups and ends in ApplyFilter, which points
            // itemsSource at filteredGroups, so the list passed to the constructor is not what the
            // view shows afterwards.
            BuildFlatList();
        }
        #endregion

        #region Data Pipeline

        protected override void BuildFlatList()
        {
            wrappedGroups = new();

            foreach (var classItem in DataIO.plainProjectData)
            {
                // A path with no directory part is skipped; the build goes on with the next entry.
                var dir = Path.GetDirectoryName(classItem.FilePath);
                if (string.IsNullOrEmpty(dir))
                    continue;

                // For example, "Assets/Scripts/UI/Menu.cs" gives dir "Assets/Scripts/UI" and parts
                // ["Assets", "Scripts", "UI"]. The loop starts at index 1, so the first segment
                // gets no folder row, and a script directly in "Assets" is added at the top level
                // with no parent.
                var parts = dir.Split(
                        new[] {
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar
                        },
                        StringSplitOptions.RemoveEmptyEntries);

                ProjectDataWrapper? parent = null;

                for (int i = 1; i < parts.Length; i++)
                {
                    var children = parent != null
                        ? parent.ChildItems
                        : wrappedGroups;

                    // Folders are matched by name among the parent's children, so two scripts in
                    // the same directory share one folder row. The flat list also holds nested
                    // folders, so the parent is compared too.
                    var existing = children.FirstOrDefault(
                        n => n.IsHeader && n.ClassItem.name == parts[i] && n.Parent == parent
                    );

                    if (existing == null)
                    {
                        existing = new ProjectDataWrapper(classItem.enabled, parts[i], parent, changeLog);
                        wrappedGroups.Add(existing);
                    }

                    parent = existing;
                    // A folder counts as enabled when any script under it is enabled; the |= never
                    // turns a folder off.
                    parent.ClassItem.enabled |= classItem.enabled;
                }

                // A script under a collapsed folder is not added; later scripts still are.
                if (parent != null && !parent.Foldout) continue;

                wrappedGroups.Add(new ProjectDataWrapper(classItem, parent, changeLog));
            }

            ApplyFilter();
        }

        protected override void ApplyFilter()
        {
            string query = searchQuery.ToLower();
            filteredGroups.Clear();

            // group.ApplyFilter must stay the left operand of &&, since with Visible first,
            // short-circuiting would skip the call for hidden rows.
            foreach (var group in wrappedGroups)
            {
                // Always run the full tree — do not guard with group.Visible
                if (group.ApplyFilter(query) && group.Visible)
                {
                    filteredGroups.Add(group);
                }
            }

            listView.itemsSource = filteredGroups;
            listView.Rebuild();
        }

        #endregion

        #region FileIndexing

        protected override void OnSave()
        {
            // The log is emptied without reverting anything, so the saved flags become the state
            // that Reload returns to.
            DataIO.SaveProjectFile();
            changeLog.Clear();
            UpdateButtons();
        }

        protected override void OnReload()
        {
            // Reload does not re-read the file; it reverts the logged flips in memory and disables
            // both buttons again.
            ClearChanges();
            listView.Rebuild();
            UpdateButtons();
        }

        #endregion

        protected override void SetAllItemsEnabled(bool enabled)
        {
            foreach (var item in wrappedGroups)
            {
                item.SetOwnEnabled(enabled);
            }
            listView.Rebuild();
            UpdateButtons();
        }

        protected override void SetAllFoldersExpanded(bool state)
        {
            foreach (var item in wrappedGroups)
            {
                // Foldout is set on every row, script rows included, and only ApplyFilter runs
                // afterwards, so the flat list itself is not rebuilt.
                item.Foldout = state;
            }
            ApplyFilter();
        }
    }
}
