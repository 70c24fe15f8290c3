/*
 * Serializable data classes for saved project snapshots and API selections. ProjectVersion keeps
 * script entries plus text metadata about an operation. UnityAPIData groups classes, each with an
 * info item and lists of function and property items. ProjectAPIData lists project scripts, whose
 * items extend APIItem with a file path and asset GUID.
 */
using System;
using System.Collections.Generic;

namespace CodeRewriter
{
    [Serializable]
    public class ProjectVersion
    {
        public List<ScriptEntry> Scripts = new();

        public string operationName = "";
        public string durationText = "";
        public string completedAt = "";
    }

    [Serializable]
    public class ScriptEntry
    {
        public string name;
        public string FilePath;
        public string content;

        public string AssetGuid = "";
    }

    [Serializable]
    public class UnityAPIData
    {
        public List<UnityClassData> Classes = new();
    }

    [Serializable]
    public class UnityClassData
    {
        /// <summary>
        /// Defaults to a ProjectScriptItem, so a new entry starts with empty path and GUID strings
        /// rather than null.
        /// </summary>
        public APIItem ClassInfo = new ProjectScriptItem();
        public List<APIItem> Functions = new();
        public List<APIItem> Properties = new();
    }

    [Serializable]
    public class APIItem
    {
        public bool enabled;
        public string name = "";
    }

    [Serializable]
    public class ProjectAPIData
    {
        public List<ProjectScriptItem> Scripts = new();
    }

    [Serializable]
    public class ProjectScriptItem : APIItem
    {
        public string FilePath = "";
        public string AssetGuid = "";
    }
}
