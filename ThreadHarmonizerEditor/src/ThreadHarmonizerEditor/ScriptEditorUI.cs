/*
 * Adds two Assets menu entries that rewrite the selected scripts, either to the multithreaded form
 * or back. The selection becomes distinct asset paths, which are split into existing .cs files and
 * rejects. The valid files go to CodeRewriterManager, and each outcome is logged as a warning on a
 * later editor update.
 */
using CodeRewriter;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEditor;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ThreadHarmonizerEditor
{
	internal class ScriptEditorUI
	{
		[MenuItem("Assets/Optimize Script", false, 101)] static void TurnIntoMultithreadedScript() => ApplyChangesAsync(true);
		[MenuItem("Assets/Normalize Script", false, 100)] static void TurnIntoNormalScript() => ApplyChangesAsync(false);

		static async void ApplyChangesAsync(bool turnMultithreaded)
		{
			// Selected objects that are not assets give empty paths, which are dropped here, and
			// Distinct removes repeats.
			var paths = Selection.objects.Select(AssetDatabase.GetAssetPath).Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList();

			if (paths.Count == 0)
			{
				// Helpful message when nothing valid is selected
				Debug.LogWarning("No C# assets selected.");
				return;
			}

			// The continuation comes back to the main thread, where delayCall may be changed.
			string[] messages = await TurnIntoAnotherScriptAsync(paths, turnMultithreaded);

			// The messages are deferred to the next editor update through delayCall.
			EditorApplication.delayCall += () =>
			{
				foreach (string message in messages) Debug.LogWarning(message);
			};
		}

		static async Task<string[]> TurnIntoAnotherScriptAsync(List<string> selectedFilePaths, bool turnMultithreaded)
		{
			var messages = new List<string>();

			(List<string> validCsPaths, List<string> invalidPaths) = ValidatePaths(selectedFilePaths);
			messages.AddRange(invalidPaths.Select(p => new FileInfo(p).Name + " is not a C# file or does not exist."));

			if (validCsPaths.Count == 0)
			{
				// Because empty paths were already removed, the fallback text appears only when
				// the input list itself was empty.
				return messages.Count > 0 ? messages.ToArray() : new[] { "No valid C# files to process." };
			}

			(bool isPossible, List<string> fileNames) = await CodeRewriterManager.ChangeWholeUnityProjectAsync(validCsPaths, turnMultithreaded).ConfigureAwait(false);

			if (isPossible)
			{
				foreach (string path in validCsPaths)
				{
					string fileName = new FileInfo(path).Name;
					messages.Add(turnMultithreaded ? $"{fileName} optimized to Multithreaded script!" : $"{fileName} reversed to normal script!");
				}
			}
			else
			{
				// A false result names the file that holds no behaviour; nothing was written.
				foreach (string path in fileNames) messages.Add(new FileInfo(path).Name + " does NOT inherit from MonoBehaviour!");
			}

			return messages.ToArray();
		}

		/// <summary>
		/// Keeps the input order within each list.
		/// </summary>
		static (List<string> validCsPaths, List<string> invalidPaths) ValidatePaths(IEnumerable<string> paths)
		{
			var validCsPaths = new List<string>();
			var invalidPaths = new List<string>();

			foreach (string path in paths)
			{
				// The suffix check is case-sensitive, so "A.CS" goes to invalidPaths.
				if (!string.IsNullOrEmpty(path) && File.Exists(path) && path.EndsWith(".cs")) validCsPaths.Add(path);
				else invalidPaths.Add(path ?? string.Empty);
			}

			return (validCsPaths, invalidPaths);
		}
	}
}
