/*
 * Provides the shared layout and change tracking for editor windows that toggle APIItem flags.
 * OnEnable rebuilds the UI as a search row, a selection toolbar, the subclass's list view and a
 * Save/Reload footer. Subclasses supply the rows, the filtering and the actions. Items changed
 * since the last save sit in changeLog, which enables Save and Reload and which ClearChanges
 * reverts when the window is disabled. DrawScrollArea must assign listView before OnEnable adds it
 * to the layout.
 */
namespace ThreadHarmonizerEditor
{
    using UnityEditor;
    using UnityEngine;
    using UnityEngine.UIElements;
    using UnityEditor.UIElements;
    using CodeRewriter;
    using System.Collections.Generic;
    using System;

    internal abstract class BaseEditorWindow : EditorWindow
    {
        #region State

        protected const string emptySearchValue = "Search...";

        /// <summary>
        /// Items whose enabled flag changed since the last save or reload; a non-empty set is what
        /// enables Save and Reload.
        /// </summary>
        protected readonly HashSet<APIItem> changeLog = new();

        protected string searchQuery = string.Empty;

        /// <summary>
        /// Null until the subclass's DrawScrollArea assigns it, so nothing may use it before
        /// OnEnable reaches that call.
        /// </summary>
        protected ListView listView = null!;

        private Button _saveButton = null!;
        private Button _reloadButton = null!;

        protected VisualElement root = null!;

        #endregion

        #region Constants

        internal const int rowHeight = 21;
        protected const int toggleMargin = 2;

        #endregion

        #region Abstract (file loading)

        protected abstract string FileName { get; }

        #endregion

        #region List Item Factory

        protected abstract VisualElement MakeListItem();
        protected abstract void BindListItem(VisualElement element, int index);

        #endregion

        #region Abstract (abstractions)

        protected abstract void DrawScrollArea();
        protected abstract void BuildFlatList();
        protected abstract void ApplyFilter();
        protected abstract void SetAllFoldersExpanded(bool state);
        protected abstract void OnSave();
        protected abstract void OnReload();
        protected abstract void SetAllItemsEnabled(bool enabled);
        
        #endregion

        #region EditorWindow Lifecycle

        protected virtual void OnEnable()
        {
            // 1. Properly manage the root visual element. We don't want any leftovers.
            rootVisualElement.Clear();
            root = new VisualElement() { name = "refiner-window" };
            rootVisualElement.Add(root);

            // These are reset before DrawScrollArea, because building the list there already runs
            // the filter with the current query.
            changeLog.Clear();
            searchQuery = string.Empty;

            // 2. Load and apply the stylesheet to the top-level root.
            StyleSheet styleSheet = Resources.Load<StyleSheet>("RefinerWindow");
            // A missing stylesheet is tolerated, and the window then uses default styles.
            if (styleSheet != null)
            {
                rootVisualElement.styleSheets.Add(styleSheet);
            }

            // 3. Build the shared structural layout
            DrawScrollArea();           // Assigns listView
            // Elements stack in the order they are added: search row, selection toolbar, list
            // view, then footer.
            DrawHeader(root);

            // 4. Inject the specific layout row containing Select/Clear buttons
            root.Add(BuildSelectionToolbar());

            // 5. Append listView directly. Flexbox will automatically allocate the remaining space.
            root.Add(listView);
            
            DrawFooter(root);
        }

        private void OnDisable()
        {
            // Disabling the window reverts unsaved flag changes instead of keeping them.
            ClearChanges();
        }

        #endregion

        #region UI Helpers

        private static void DrawLockedState(VisualElement container, string message)
        {
            container.style.paddingLeft = 10;
            container.style.paddingRight = 10;
            container.style.paddingTop = 10;
            container.style.paddingBottom = 10;

            var helpBox = new HelpBox(message, HelpBoxMessageType.Error)
            {
                style = { marginTop = 4 }
            };
            container.Add(helpBox);
        }

        /// <summary>
        /// Reverts unsaved edits by inverting the enabled flag of each logged item and then
        /// emptying the log, which restores the saved state as long as each logged item is one flip
        /// away from it. Buttons are not refreshed here, so callers follow it with UpdateButtons.
        /// </summary>
        protected void ClearChanges()
        {
            foreach (var e in changeLog)
            {
                e.enabled = !e.enabled;
            }
            changeLog.Clear();
        }

        private void DrawHeader(VisualElement root)
        {
            // Search row
            var searchRow = new VisualElement() { name = "search-row" };
            var search = new ToolbarSearchField
            {
                name = "search-field",
                placeholderText = emptySearchValue,
                tooltip = "Filter entries"
            };
            search.RegisterValueChangedCallback(evt =>
            {
                // Stores the raw text and re-runs the subclass filter on every change.
                searchQuery = evt.newValue;
                ApplyFilter();
            });
            searchRow.Add(search);
            root.Add(searchRow);
        }

        private VisualElement BuildSelectionToolbar()
        {
            var row = new VisualElement() { name = "button-area-top" };

            var selectAllButton = CreateButton("Select All", () => SetAllItemsEnabled(true));
            var clearAllButton = CreateButton("Clear All", () => SetAllItemsEnabled(false));
            var expandButton = CreateButton("Expand", () => SetAllFoldersExpanded(true));
            var collapseButton = CreateButton("Collapse", () => SetAllFoldersExpanded(false));

            row.Add(selectAllButton);
            row.Add(clearAllButton);
            row.Add(expandButton);
            row.Add(collapseButton);

            return row;
        }

        private void DrawFooter(VisualElement root)
        {
            // Reuses the top row's element name, so stylesheet rules written for that name style
            // both rows.
            var bottomRow = new VisualElement() { name = "button-area-top" };

            _saveButton = CreateButton("Save", OnSave);
            // Starts disabled because the change log was just cleared; UpdateButtons enables it
            // once there are changes.
            _saveButton.SetEnabled(false);
            bottomRow.Add(_saveButton);

            _reloadButton = CreateButton("Reload", OnReload);
            _reloadButton.SetEnabled(false);
            bottomRow.Add(_reloadButton);

            root.Add(bottomRow);
        }

        protected Button CreateButton(string text, Action onClick)
        {
            var button = new Button(onClick) { text = text };
            button.AddToClassList("styled-button");
            return button;
        }
        
        protected void UpdateButtons()
        {
            // Needs DrawFooter to have run first, since both buttons are null until then.
            bool hasChanges = changeLog.Count > 0;
            _saveButton.SetEnabled(hasChanges);
            _reloadButton.SetEnabled(hasChanges);
        }
        #endregion
    }
}
