/*
 * Provides an editor window that runs a whole-project rewrite in one of two modes on the scripts
 * in DataIO.enabledScripts. It shows which scripts the last run changed and can write their
 * earlier contents back. Before each rewrite, ChangeProject snapshots every passed-in file, keeps
 * only the ones the rewriter reports as changed, and stores them as m_lastChange.
 * CompleteOperation saves that snapshot as JSON beside the script template resource, and
 * LoadLastChanges reads it back when the window opens. Restore swaps disk contents with the
 * snapshot and records what it overwrote. Scripts are located by asset GUID first, then by stored
 * path.
 */
using CodeRewriter;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace ThreadHarmonizerEditor
{
    internal class ProjectChangerUI : ProjectAssembly
    {
        #region Defines

        /// <summary>
        /// Snapshot of the last run: the pre-change text of each changed script, plus the operation
        /// name, duration and completion time. When no saved file exists it starts as an empty
        /// version, and Restore is enabled only while it holds at least one script.
        /// </summary>
        private ProjectVersion m_lastChange;
        /// <summary>
        /// Sorted, search-filtered view of m_lastChange.Scripts that is handed to the ListView; it
        /// stays null until InternalFilterScripts has run once.
        /// </summary>
        private List<ScriptEntry> m_filteredScripts;
        private ListView scriptsListView;

        private Button optimizeBtn;
        private Button normalizeBtn;
        private Button undoBtn;

        private Label lastActionValueLabel;
        private Label lastDurationValueLabel;
        private Label lastCompletedAtValueLabel;

        private VisualElement scriptsContainer;
        private Label scriptsToggleArrow;

        /// <summary>
        /// Set from the start of a run until it ends; while it is true, RefreshUiState disables all
        /// three buttons.
        /// </summary>
        private bool isProcessing;
        /// <summary>
        /// Whether the changed-scripts list is shown; it starts expanded and flips on each arrow
        /// click.
        /// </summary>
        private bool scriptsExpanded = true;

        #endregion

        #region EDITOR WINDOW

        [MenuItem("ThreadHarmonizer/Project Optimizer", false, 31)]
        public static void ShowWindow()
        {
            // GetWindow focuses an open instance or creates one, so the menu item never opens a
            // second window.
            ProjectChangerUI window = GetWindow<ProjectChangerUI>("Optimizer");
            window.minSize = new Vector2(450, 400);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // The saved snapshot is loaded before any element exists, and its
            // InternalFilterScripts call already reaches UpdateWindow. This is why that path
            // null-checks every widget. Loading first also lets DrawScriptsContainer hand the
            // already filtered list to the ListView.
            LoadLastChanges();
            DrawHeader(root);
            DrawScriptsContainer(root);
            DrawInternalFooter(root);
            // Once the buttons and labels exist, their state is set again from the loaded
            // snapshot.
            RefreshUiState();
            UpdateHeaderInfo();
        }

        #endregion

        #region Drawing and actions

        private void DrawHeader(VisualElement root)
        {
            var headerContainer = new VisualElement
            {
                name = "optimizer-header",
                style =
                {
                    flexDirection = FlexDirection.Row,
                    flexWrap = Wrap.NoWrap,
                    alignItems = Align.Center,
                    marginLeft = 5,
                    marginRight = 5,
                    marginBottom = 10,
                    marginTop = 5
                }
            };

            var dimmedTextColor = new StyleColor(new Color(0.6f, 0.6f, 0.6f));

            scriptsToggleArrow = new Label("▼")
            {
                name = "scripts-toggle-arrow"
            };
            scriptsToggleArrow.style.width = 16f;
            scriptsToggleArrow.style.minWidth = 16f;
            scriptsToggleArrow.style.unityTextAlign = TextAnchor.MiddleLeft;
            scriptsToggleArrow.style.fontSize = 12f;
            scriptsToggleArrow.style.color = dimmedTextColor;
            scriptsToggleArrow.style.marginRight = 6f;
            // The arrow acts as the collapse control; its glyph and tooltip are kept in step with
            // the state by UpdateScriptsVisibility.
            scriptsToggleArrow.AddManipulator(new Clickable(ToggleScriptsVisibility));
            headerContainer.Add(scriptsToggleArrow);

            var actionLabel = new Label("Action: ");
            actionLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            actionLabel.style.fontSize = 12f;
            actionLabel.style.color = dimmedTextColor;
            headerContainer.Add(actionLabel);

            // The three value labels start as a dash and are filled from m_lastChange by
            // UpdateHeaderInfo.
            lastActionValueLabel = new Label("–")
            {
                name = "optimizer-last-action"
            };
            lastActionValueLabel.style.fontSize = 12f;
            lastActionValueLabel.style.color = dimmedTextColor;
            lastActionValueLabel.style.marginRight = 10f;
            headerContainer.Add(lastActionValueLabel);

            var durationLabel = new Label("Duration: ");
            durationLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            durationLabel.style.fontSize = 12f;
            durationLabel.style.color = dimmedTextColor;
            headerContainer.Add(durationLabel);

            lastDurationValueLabel = new Label("–")
            {
                name = "optimizer-last-duration"
            };
            lastDurationValueLabel.style.fontSize = 12f;
            lastDurationValueLabel.style.color = dimmedTextColor;
            lastDurationValueLabel.style.marginRight = 10f;
            headerContainer.Add(lastDurationValueLabel);

            var completedAtLabel = new Label("At: ");
            completedAtLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            completedAtLabel.style.fontSize = 12f;
            completedAtLabel.style.color = dimmedTextColor;
            headerContainer.Add(completedAtLabel);

            lastCompletedAtValueLabel = new Label("–")
            {
                name = "optimizer-last-completed-at"
            };
            lastCompletedAtValueLabel.style.fontSize = 12f;
            lastCompletedAtValueLabel.style.color = dimmedTextColor;
            headerContainer.Add(lastCompletedAtValueLabel);

            root.Add(headerContainer);
        }

        private void ToggleScriptsVisibility()
        {
            scriptsExpanded = !scriptsExpanded;
            UpdateScriptsVisibility();
        }

        /// <summary>
        /// The null checks let this run before DrawHeader and DrawScriptsContainer have created
        /// their elements, as happens when UpdateWindow is reached from LoadLastChanges.
        /// </summary>
        private void UpdateScriptsVisibility()
        {
            if (scriptsContainer != null)
            {
                scriptsContainer.style.display = scriptsExpanded ? DisplayStyle.Flex : DisplayStyle.None;
            }

            if (scriptsToggleArrow != null)
            {
                scriptsToggleArrow.text = scriptsExpanded ? "▼" : "▶";
                scriptsToggleArrow.tooltip = scriptsExpanded
                    ? "Hide changed scripts"
                    : "Show changed scripts";
            }

            Repaint();
        }

        /// <summary>
        /// Builds a reusable row for the ListView. BindScriptRow finds the label by its name
        /// "label". The mouse handler is registered once per row and reads whichever entry the row
        /// is bound to at click time.
        /// </summary>
        private VisualElement MakeScriptRow()
        {
            var row = new VisualElement()
            {
                name = "container",
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center
                }
            };

            var label = new Label()
            {
                name = "label",
                style =
                {
                    flexGrow = 1f,
                    marginLeft = 10f,
                    unityTextAlign = TextAnchor.MiddleLeft
                }
            };

            row.Add(label);
            row.RegisterCallback<MouseDownEvent>(OnScriptListItemMouseDown);
            return row;
        }

        private void OnScriptListItemMouseDown(MouseDownEvent evt)
        {
            // Only the left button (0) acts; right and middle clicks are ignored.
            if (evt.button != 0)
            {
                return;
            }

            // userData is attached in BindScriptRow; a row that has not been bound yet carries no
            // entry and is ignored.
            VisualElement element = evt.currentTarget as VisualElement;
            ScriptEntry entry = element?.userData as ScriptEntry;
            if (entry == null)
            {
                return;
            }

            // On a double click, the first press arrives with clickCount 1 and selects the script;
            // the second arrives with 2 and opens it.
            if (evt.clickCount == 1)
            {
                SelectScriptAsset(entry);
                return;
            }

            if (evt.clickCount == 2)
            {
                OpenScriptAsset(entry);
                evt.StopPropagation();
            }
        }

        private void BindScriptRow(VisualElement element, int index)
        {
            // The entry is read from the ListView's current itemsSource, which UpdateWindow
            // replaces after every filter, so the index always refers to the list the view was
            // built from.
            List<ScriptEntry> scriptsSource = (List<ScriptEntry>)scriptsListView.itemsSource;
            ScriptEntry entry = scriptsSource[index];
            element.userData = entry;

            Label label = element.Q<Label>("label");
            label.text = entry.name;
        }

        private void DrawScriptsContainer(VisualElement root)
        {
            scriptsContainer = new VisualElement
            {
                name = "scripts-container"
            };
            scriptsContainer.style.marginTop = 2f;
            scriptsContainer.style.marginBottom = 4f;

            // Before the first filter m_filteredScripts is null, so the view starts with an empty
            // list.
            scriptsListView = new ListView(
                m_filteredScripts ?? new List<ScriptEntry>(),
                rowHeight,
                MakeScriptRow,
                BindScriptRow)
            {
                name = "list-view",
                showBorder = true,
                reorderable = false
            };
            scriptsListView.style.height = 150f;

            scriptsContainer.Add(scriptsListView);
            root.Add(scriptsContainer);
        }

        private void DrawInternalFooter(VisualElement root)
        {
            VisualElement buttonGroup = new VisualElement
            {
                name = "button-area-top"
            };

            // Create the buttons once
            optimizeBtn = CreateButton("Optimize", OnOptimize);
            normalizeBtn = CreateButton("Normalize", OnNormalize);
            undoBtn = CreateButton("Restore", OnRestore);

            // Add buttons to the container
            buttonGroup.Add(optimizeBtn);
            buttonGroup.Add(normalizeBtn);
            buttonGroup.Add(undoBtn);

            // Add the group to the root
            root.Add(buttonGroup);
        }

        private void OnOptimize()
        {
            // Fire-and-forget: the returned Task is discarded; RunProjectChangeAsync reports a
            // rewrite that throws as a failed run itself.
            _ = RunProjectChangeAsync(
                optimize: true,
                dialogTitle: "Optimize Project",
                dialogMessage: "Optimize every file selected. Proceed?",
                confirmText: "Yes, optimize",
                operationLabel: "Optimization");
        }

        private void OnNormalize()
        {
            // Same flow as OnOptimize, with optimize set to false and passed to the rewriter as
            // its mode.
            _ = RunProjectChangeAsync(
                optimize: false,
                dialogTitle: "Normalize Project",
                dialogMessage: "Normalize every file selected. Proceed?",
                confirmText: "Yes, normalize",
                operationLabel: "Normalization");
        }

        private void OnRestore()
        {
            _ = RunRestoreAsync();
        }

        /// <summary>
        /// Runs one rewrite end to end: confirm, check for selected scripts, lock the buttons, time
        /// ChangeProject, report the result, then unlock. Cancelling the dialog or having no
        /// enabled scripts returns before isProcessing is set, so the buttons are not left
        /// disabled.
        /// </summary>
        private async Task RunProjectChangeAsync(bool optimize, string dialogTitle, string dialogMessage, string confirmText, string operationLabel)
        {
            if (!EditorUtility.DisplayDialog(dialogTitle, dialogMessage, confirmText, "Cancel"))
            {
                return;
            }

            if (DataIO.enabledScripts.Count == 0)
            {
                Debug.LogWarning("No files selected!");
                return;
            }

            isProcessing = true;
            RefreshUiState();

            Stopwatch stopwatch = Stopwatch.StartNew();
            string processingMessage = $"{operationLabel} started...";
            ShowNotification(new GUIContent(processingMessage));
            Debug.LogWarning($"{operationLabel} started | ThreadHarmonizer");

            // Awaiting hands control back to the editor for about 50 ms before the rewrite starts,
            // so the notification and disabled buttons can be drawn first.
            await Task.Delay(50);
            bool success;
            try
            {
                success = await ChangeProject(optimize);
            }
            catch (Exception ex)
            {
                // A file that cannot be read or a rewrite that throws ends as a failed run, so the
                // buttons are enabled again below.
                Debug.LogError(ex.Message);
                success = false;
            }
            // The stopwatch includes both 50 ms waits, so a reported duration is always at least
            // about 100 ms.
            await Task.Delay(50);

            stopwatch.Stop();

            // On success, ChangeProject has already put the new snapshot into m_lastChange, and
            // CompleteOperation stamps and saves it. On failure or an exception nothing was
            // assigned, so the previous snapshot stays unchanged in memory and on disk.
            if (success)
            {
                CompleteOperation(operationLabel, stopwatch.Elapsed);
            }
            else
            {
                string failedMessage = $"{operationLabel} failed after {FormatDuration(stopwatch.Elapsed)}.";
                ShowNotification(new GUIContent(failedMessage));
                Debug.LogError(failedMessage + " | ThreadHarmonizer");
            }

            // The buttons are re-enabled on both paths before BuildFlatList and UpdateButtons run.
            isProcessing = false;
            RefreshUiState();
            BuildFlatList();
            UpdateButtons();
        }

        /// <summary>
        /// Applies the stored snapshot with the buttons locked. Here the unlock sits in a finally
        /// block, so a throw from ReverseLastChange, e.g. when no snapshot is loaded, still
        /// re-enables them.
        /// </summary>
        private async Task RunRestoreAsync()
        {
            if (!EditorUtility.DisplayDialog(
                    "Reverse Last Edit",
                    "Revert all files changed by your last action, including those modified via this button. Proceed?",
                    "Yes, Reverse",
                    "Cancel"))
            {
                return;
            }

            isProcessing = true;
            RefreshUiState();

            Stopwatch stopwatch = Stopwatch.StartNew();
            const string operationLabel = "Restore";
            string processingMessage = $"{operationLabel} started...";
            try
            {
                ShowNotification(new GUIContent(processingMessage));
                Debug.LogWarning($"{operationLabel} started | ThreadHarmonizer");

                ReverseLastChange();

                // Makes the editor reimport the files that were just rewritten on disk.
                AssetDatabase.Refresh();
                // Lets the editor loop run once before the restore is reported complete.
                await Task.Yield();
                stopwatch.Stop();

                // Saves the swapped snapshot, so a Restore can itself be reversed, even after the
                // window is reopened.
                CompleteOperation(operationLabel, stopwatch.Elapsed);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                string failedMessage = $"{operationLabel} failed after {FormatDuration(stopwatch.Elapsed)}.";
                ShowNotification(new GUIContent(failedMessage));
                Debug.LogError(ex.Message);
            }
            finally
            {
                isProcessing = false;
                RefreshUiState();
            }
        }

        /// <summary>
        /// Shared success path: formats the duration once, writes it into m_lastChange, saves the
        /// snapshot to disk, then rebinds the list, header and buttons through UpdateWindow. It
        /// needs m_lastChange to be non-null.
        /// </summary>
        private void CompleteOperation(string operationLabel, TimeSpan duration)
        {
            string durationText = FormatDuration(duration);
            SaveLastOperationInfo(operationLabel, durationText);
            UpdateWindow();

            string completedMessage = $"{operationLabel} completed in {durationText}.";
            ShowNotification(new GUIContent(completedMessage));
            Debug.LogWarning($"{operationLabel} completed in {durationText} | ThreadHarmonizer");
        }

        /// <summary>
        /// Snapshots every enabled script, runs the rewriter on all of them, and on success
        /// replaces m_lastChange with the snapshots of the files it reports as changed. If reading
        /// any file throws, the exception leaves the loop before the rewriter is called, and
        /// m_lastChange is untouched.
        /// </summary>
        private async Task<bool> ChangeProject(bool optimize)
        {
            ProjectVersion newChanges = new ProjectVersion();
            List<string> filesPassedIn = new List<string>();
            // Keyed by normalized path and ignoring case, so a reported path matches its backup
            // even if it differs in slash direction, relative form or letter case.
            Dictionary<string, ScriptEntry> scriptEntriesByPath = new Dictionary<string, ScriptEntry>(StringComparer.OrdinalIgnoreCase);

            foreach (var script in DataIO.enabledScripts)
            {
                string normalizedPath = NormalizePath(script.FilePath);
                filesPassedIn.Add(normalizedPath);
                string fileContent = File.ReadAllText(normalizedPath);
                // A file outside the project has no asset path and gets an empty AssetGuid, so
                // later lookups fall back to FilePath.
                string assetPath = ResolveAssetPathFromAbsolutePath(normalizedPath);
                ScriptEntry backup = new ScriptEntry
                {
                    name = script.name,
                    FilePath = normalizedPath,
                    content = fileContent,
                    AssetGuid = !string.IsNullOrWhiteSpace(assetPath) ? AssetDatabase.AssetPathToGUID(assetPath) : string.Empty
                };

                newChanges.Scripts.Add(backup);
                // If the same file is enabled twice, the later backup wins here, and the RemoveAll
                // below drops the earlier one from Scripts.
                scriptEntriesByPath[normalizedPath] = backup;
            }

            (bool success, List<string> filesChanged) = await CodeRewriterManager.ChangeWholeUnityProjectAsync(filesPassedIn, optimize);
            if (success)
            {
                HashSet<ScriptEntry> changedEntries = new HashSet<ScriptEntry>();
                foreach (string path in filesChanged)
                {
                    // Reported paths are normalized the same way as the keys; a path that was not
                    // passed in is ignored.
                    if (scriptEntriesByPath.TryGetValue(NormalizePath(path), out ScriptEntry changedEntry))
                    {
                        changedEntries.Add(changedEntry);
                    }
                }

                // Only the entries of changed files are kept, so Restore writes back exactly what
                // the rewrite replaced. For example, with 5 files passed in and 2 reported
                // changed, 2 entries remain.
                newChanges.Scripts.RemoveAll(entry => !changedEntries.Contains(entry));

                // The new snapshot is filtered and bound right away; its operation name, duration
                // and time are added afterwards by CompleteOperation.
                m_lastChange = newChanges;
                InternalFilterScripts();
            }

            return success;
        }

        /// <summary>
        /// Returns an absolute path with forward slashes, resolving relative input against the
        /// process's current directory. For example, "Assets\A.cs" with current directory C:\Proj
        /// becomes "C:/Proj/Assets/A.cs". Blank input gives an empty string.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            return Path.GetFullPath(path).Replace('\\', '/').Trim();
        }

        /// <summary>
        /// Writes each stored text back to disk. Before overwriting, it records the current disk
        /// text in a new snapshot that becomes m_lastChange, so a second Restore reverts the first.
        /// Files that can no longer be found are logged and left out of the new snapshot.
        /// </summary>
        private void ReverseLastChange()
        {
            if (m_lastChange == null)
            {
                throw new InvalidOperationException("No previous change log found for restore.");
            }

            ProjectVersion versionForNextReverseAction = new ProjectVersion();
            foreach (ScriptEntry backupEntry in m_lastChange.Scripts)
            {
                string targetPath = ResolveStoredScriptAbsolutePath(backupEntry);
                if (string.IsNullOrWhiteSpace(targetPath) || !File.Exists(targetPath))
                {
                    Debug.LogWarning("[ThreadHarmonizer] Restore skipped missing file: "
                        + backupEntry.name
                        + " | "
                        + backupEntry.FilePath);
                    continue;
                }

                string currentDiskContent = File.ReadAllText(targetPath);
                string assetPath = ResolveAssetDatabasePath(backupEntry);
                // The GUID is taken again from the current asset path when one resolves, and
                // otherwise the stored one is kept.
                string currentAssetGuid = !string.IsNullOrWhiteSpace(assetPath)
                    ? AssetDatabase.AssetPathToGUID(assetPath)
                    : backupEntry.AssetGuid;

                versionForNextReverseAction.Scripts.Add(
                    new ScriptEntry
                    {
                        name = backupEntry.name,
                        FilePath = targetPath,
                        AssetGuid = currentAssetGuid,
                        content = currentDiskContent
                    });

                // This write must follow the capture of the current text; in the other order the
                // new snapshot would hold the restored text and the rewrite would be lost.
                File.WriteAllText(targetPath, backupEntry.content);
            }

            m_lastChange = versionForNextReverseAction;
            InternalFilterScripts();
        }

        /// <summary>
        /// The GUID lookup comes first, so a script moved or renamed inside the project since the
        /// snapshot is still found. The stored FilePath is used only if that file still exists. An
        /// empty result means not found.
        /// </summary>
        private static string ResolveStoredScriptAbsolutePath(ScriptEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            string assetPath = ResolveAssetDatabasePath(entry);
            if (!string.IsNullOrWhiteSpace(assetPath))
            {
                return ProjectRelativePathToAbsolutePath(assetPath);
            }

            if (!string.IsNullOrWhiteSpace(entry.FilePath))
            {
                string normalized = NormalizePath(entry.FilePath);
                if (File.Exists(normalized))
                {
                    return normalized;
                }
            }

            return string.Empty;
        }

        private static string ProjectRelativePathToAbsolutePath(string projectRelativePath)
        {
            if (string.IsNullOrWhiteSpace(projectRelativePath))
            {
                return string.Empty;
            }

            string normalized = projectRelativePath.Replace('\\', '/').Trim();
            // Application.dataPath ends in Assets, so its parent is the project root. For example,
            // root C:/Proj and "Assets/A.cs" give "C:/Proj/Assets/A.cs".
            string projectRoot = NormalizePath(Path.GetDirectoryName(Application.dataPath));
            return NormalizePath(Path.Combine(projectRoot, normalized));
        }


        /// <summary>
        /// Rebinds the list to the latest filtered scripts and refreshes the header, list
        /// visibility and buttons. Every widget is null-checked along this path, so it can run
        /// before the UI is drawn.
        /// </summary>
        private void UpdateWindow()
        {
            if (scriptsListView != null)
            {
                scriptsListView.itemsSource = m_filteredScripts ?? new List<ScriptEntry>();
                scriptsListView.Rebuild();
            }

            UpdateHeaderInfo();
            UpdateScriptsVisibility();
            RefreshUiState();
            Repaint();
        }

        private void UpdateHeaderInfo()
        {
            if (lastActionValueLabel != null)
            {
                lastActionValueLabel.text = !string.IsNullOrWhiteSpace(m_lastChange.operationName)
                    ? m_lastChange.operationName
                    : "–";
            }

            if (lastDurationValueLabel != null)
            {
                lastDurationValueLabel.text = !string.IsNullOrWhiteSpace(m_lastChange.durationText)
                    ? m_lastChange.durationText
                    : "–";
            }

            if (lastCompletedAtValueLabel != null)
            {
                lastCompletedAtValueLabel.text = FormatCompletedAt(m_lastChange.completedAt);
            }
        }

        private void RefreshUiState()
        {
            optimizeBtn?.SetEnabled(!isProcessing);
            normalizeBtn?.SetEnabled(!isProcessing);
            // Restore needs a snapshot with at least one script; after a run that changed no files
            // the snapshot is empty, and the button stays disabled.
            undoBtn?.SetEnabled(!isProcessing && m_lastChange != null && m_lastChange.Scripts.Count != 0);
        }

        /// <summary>
        /// Picks a unit by size: 0.45 s gives "450 ms", 12.34 s gives "12.3 s", and 125 s gives "2
        /// min 5 s".
        /// </summary>
        private string FormatDuration(TimeSpan duration)
        {
            if (duration.TotalSeconds < 1d)
            {
                return $"{duration.TotalMilliseconds:F0} ms";
            }

            if (duration.TotalMinutes < 1d)
            {
                return $"{duration.TotalSeconds:F1} s";
            }

            // The cast keeps whole minutes, and Seconds is the 0 to 59 remainder.
            return $"{(int)duration.TotalMinutes} min {duration.Seconds} s";
        }

        private string FormatCompletedAt(string completedAtIso)
        {
            if (string.IsNullOrWhiteSpace(completedAtIso))
            {
                return "–";
            }

            // The value is written with the round-trip "o" format in SaveLastOperationInfo; text
            // that does not parse is shown as stored.
            if (!DateTime.TryParse(completedAtIso, out DateTime completedAt))
            {
                return completedAtIso;
            }

            return completedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
        }

        /// <summary>
        /// Persists the whole snapshot, backups included, over the previous file, not just the
        /// header fields.
        /// </summary>
        private void SaveLastOperationInfo(string operationName, string durationText)
        {
            m_lastChange.operationName = operationName;
            m_lastChange.durationText = durationText;
            m_lastChange.completedAt = DateTime.Now.ToString("o");
            string json = JsonUtility.ToJson(m_lastChange, false);
            File.WriteAllText(GetPath(), json);
            UpdateHeaderInfo();
        }

        #endregion

        #region File system

        // Common file name
        private const string fileName = "LastHarmonizerEdit";

        private string GetPath()
        {
            return Path.Combine(GetResourceFolderPath(), fileName + ".json");
        }

        /// <summary>
        /// The JSON is saved in the folder of the script template found through Resources, using
        /// the project-relative folder path that AssetDatabase reports for it.
        /// </summary>
        private string GetResourceFolderPath()
        {
            var template = UnityEngine.Resources.Load<TextAsset>("01-C# Script (Multithreaded)-NewClass.cs");
            return Path.GetDirectoryName(AssetDatabase.GetAssetPath(template));
        }

        /// <summary>
        /// A missing file gives an empty snapshot without filtering, so m_filteredScripts stays
        /// null and the list view gets an empty list.
        /// </summary>
        private void LoadLastChanges()
        {
            string path = GetPath();

            // Check if the file actually exists
            if (!File.Exists(path))
            {
                m_lastChange = new ProjectVersion();
                return;
            }

            // Read the file and parse it
            string json = File.ReadAllText(path);
            m_lastChange = JsonUtility.FromJson<ProjectVersion>(json);
            InternalFilterScripts();
        }

        #endregion

        #region Search

        /// <summary>
        /// Extends the inherited filter step: base.ApplyFilter runs first, then the changed-scripts
        /// list is refiltered with the current searchQuery.
        /// </summary>
        protected override void ApplyFilter()
        {
            base.ApplyFilter();
            InternalFilterScripts();
        }

        private void InternalFilterScripts()
        {
            if (m_lastChange == null)
            {
                return;
            }

            var searchLower = searchQuery.ToLower();

            // Sorts by name ignoring case, then keeps an entry if the query is empty or its
            // lower-cased name contains the query. For example, "net" keeps "NetworkSync" and
            // "GameNet". An unnamed entry survives only an empty query.
            m_filteredScripts = m_lastChange.Scripts
                .OrderBy(s => s.name, StringComparer.OrdinalIgnoreCase)
                .Where(s => string.IsNullOrEmpty(searchLower) ||
                        (!string.IsNullOrEmpty(s.name) && s.name.ToLowerInvariant().Contains(searchLower)))
                .ToList();

            UpdateWindow();
        }

        /// <summary>
        /// Selects and pings the script without opening it; it does nothing when the asset cannot
        /// be loaded, because LoadScriptAsset has already logged why.
        /// </summary>
        private void SelectScriptAsset(ScriptEntry entry)
        {
            UnityEngine.Object asset = LoadScriptAsset(entry);
            if (asset == null)
            {
                return;
            }

            Selection.activeObject = asset;
            EditorGUIUtility.PingObject(asset);
        }

        /// <summary>
        /// Like SelectScriptAsset, but also opens the asset in its associated editor.
        /// </summary>
        private void OpenScriptAsset(ScriptEntry entry)
        {
            UnityEngine.Object asset = LoadScriptAsset(entry);
            if (asset == null)
            {
                return;
            }

            Selection.activeObject = asset;
            EditorGUIUtility.PingObject(asset);
            AssetDatabase.OpenAsset(asset);
        }

        private UnityEngine.Object LoadScriptAsset(ScriptEntry entry)
        {
            string assetPath = ResolveAssetDatabasePath(entry);
            if (string.IsNullOrWhiteSpace(assetPath))
            {
                Debug.LogWarning($"[ThreadHarmonizer] Could not resolve asset path for: {entry.name}");
                return null;
            }

            UnityEngine.Object asset = AssetDatabase.LoadAssetAtPath<UnityEngine.Object>(assetPath);
            if (asset == null)
            {
                Debug.LogWarning($"[ThreadHarmonizer] Could not load asset: {assetPath}");
            }

            return asset;
        }

        /// <summary>
        /// Prefers the path the stored GUID points to now. An empty GUID, or one the asset database
        /// no longer resolves, falls back to converting FilePath.
        /// </summary>
        private static string ResolveAssetDatabasePath(ScriptEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(entry.AssetGuid))
            {
                string pathFromGuid = AssetDatabase.GUIDToAssetPath(entry.AssetGuid);
                if (!string.IsNullOrWhiteSpace(pathFromGuid))
                {
                    return pathFromGuid;
                }
            }

            return ResolveAssetPathFromAbsolutePath(entry.FilePath);
        }

        /// <summary>
        /// Returns project-relative paths unchanged and converts absolute paths under the project
        /// root by removing the root and its slash. For example, "C:/Proj/Assets/A.cs" with root
        /// "C:/Proj" gives "Assets/A.cs". Paths outside the project give an empty string.
        /// </summary>
        private static string ResolveAssetPathFromAbsolutePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            string normalized = path.Replace('\\', '/').Trim();
            if (normalized.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("Packages/", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            string fullPath = NormalizePath(normalized);
            string projectRoot = NormalizePath(Path.GetDirectoryName(Application.dataPath));
            // The added slash stops a sibling folder such as C:/Proj2 from matching the root
            // C:/Proj.
            if (fullPath.StartsWith(projectRoot + "/", StringComparison.OrdinalIgnoreCase))
            {
                return fullPath.Substring(projectRoot.Length + 1);
            }

            return string.Empty;
        }
        #endregion
    }
}
