/*
 * Adds a Create menu entry that makes a new script from a template. The entry starts an in-place
 * rename in the Project window. When the name is confirmed, DoCreateNewScript writes the template
 * with its placeholder replaced and selects the new asset; when it is cancelled, no file is
 * written.
 */
using CodeRewriter;
using System.IO;
using UnityEditor;
using UnityEditor.ProjectWindowCallback;
using UnityEngine;

namespace ThreadHarmonizerEditor
{
    internal class ScriptCreationMenu
    {
        private const string fileName = "/NewScript.cs";

        [MenuItem("Assets/Create/C# Script (Multithreaded)", false, 80)]
        internal static void CreateScriptAsset()
        {
            // With a file selected, the new script goes into that file's folder.
            string folder = AssetDatabase.GetAssetPath(Selection.activeObject);
            if (File.Exists(folder)) folder = Path.GetDirectoryName(folder).Replace('\\', '/');

            // GenerateUniqueAssetPath adds a number when NewScript.cs already exists in the
            // folder, and the end-of-edit action receives the name the user confirms.
            ProjectWindowUtil.StartNameEditingIfProjectWindowExists(
                new TextAsset().GetInstanceID(),
                ScriptableObject.CreateInstance<DoCreateNewScript>(),
                AssetDatabase.GenerateUniqueAssetPath(folder + fileName),
                EditorGUIUtility.IconContent("cs Script Icon").image as Texture2D,
                null);
        }

        internal static void CreateCsFile(string pathName)
        {
            var template = UnityEngine.Resources.Load<TextAsset>("01-C# Script (Multithreaded)-NewClass.cs");
            var content = template.text;

            // For example, "My Script.cs" gives "MyScript", which replaces every #SCRIPTNAME# in
            // the template.
            var scriptName = Path.GetFileNameWithoutExtension(pathName);
            scriptName = scriptName.Replace(" ", ""); // All spaces removed

            content = content.Replace("#SCRIPTNAME#", scriptName);
            File.WriteAllText(pathName, content);
        }

        internal static void FrameObjectInProjectWindow(string pathName)
        {
            // Refresh imports the newly written file so that LoadAssetAtPath can find it.
            AssetDatabase.Refresh();
            Selection.activeObject = AssetDatabase.LoadAssetAtPath(pathName, typeof(Object));
        }

        internal class DoCreateNewScript : EndNameEditAction
        {
            public override void Action(int instanceId, string pathName, string resourceFile)
            {
                ScriptCreationMenu.CreateCsFile(pathName);
                ScriptCreationMenu.FrameObjectInProjectWindow(pathName);
            }

            public override void Cancelled(int instanceId, string pathName, string resourceFile)
            {
                // Cancelling the rename writes no file and clears the selection.
                Selection.activeObject = null;
            }
        }
    }
}
