/*
 * Provides static helpers for a Revit add-in: writing a project DTO to JSON, prompting for a CSV
 * or JSON file, reading CSV rows through a callback, reading and writing MHAT JSON files and their
 * accepted flags, loading a stored token from the Windows Credential Manager, and tracing clash
 * rows through element resolutions. Failures are logged through InputOutput.Log; the file and
 * credential helpers then return null or false, while the clash helpers rethrow.
 * ReadExistingAcceptedValues builds on ReadMhatJson, and GetFinalClashingElementPairs builds on
 * GetFinalClashingSamrocRows, which expands both elements of a row with
 * GetFinalElementsMadeFromElement.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.IO;
using Run;
using Newtonsoft.Json;
using System.Globalization;
using CredentialManagement;
using System.Linq;
using DataStructure.Calvefen;
using System.Text.Json;
using RevitPlugin_Solvivo_rest.data.dto;

namespace Utility
{
    class Extraction
    {
        /// <summary>
        /// Function to save projectdataDTO to a specified directory as a JSON file.
        /// </summary>
        /// <param name="dto">ProjectDataDTO</param>
        public static void SaveDTO_toFile(ProjectDataDTO dto, string outputDirectory)
        {
            // Any failure, including a title containing characters invalid in a file name, is
            // caught below, logged and shown to the user; nothing is returned or rethrown. A null
            // Title yields the file name _ProjectDataDTO.json.
            try
            {
                // Ensure the output directory exists
                Directory.CreateDirectory(outputDirectory);

                // Define the full path for the ProjectDataDTO JSON file
                string pdtoFileName = dto.Title + "_ProjectDataDTO.json";
                string pdtoFilePath = Path.Combine(outputDirectory, pdtoFileName);

                // Configure Newtonsoft.Json serialization settings with invariant culture for consistency
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented, // Pretty-print the JSON
                    Culture = System.Globalization.CultureInfo.InvariantCulture // Locale-independent formatting
                };

                // Serialize DTO to JSON and write to file
                string json = JsonConvert.SerializeObject(dto, settings);
                // Overwrites any earlier file for the same title in that directory.
                File.WriteAllText(pdtoFilePath, json);

                // Log success message
                InputOutput.Log($@"DTO successfully saved to: {pdtoFilePath}");
            }
            catch (Exception ex)
            {
                // Log failure reason
                InputOutput.Log("Error saving ProjectDataDTO file:\n" + ex);
                TaskDialog.Show("Error", $"Failed to save ProjectDataDTO.\n\n{ex.Message}");
            }
        }
    }


    class FileSelector
    {
        /// <summary>
        /// Select a File from Computer.
        /// </summary>
        /// <param name="initialDirectory">The Base Directory to load the file.</param>
        /// <param name="text">MessageBox displayed text to choose a file.</param>
        /// <param name="caption">MessageBox displayed caption text.</param>
        /// <param name="fileType">File Type to select (csv or json).</param>
        /// <returns>Path of Selected File</returns>
        public static string SelectFile(string initialDirectory, string text, string caption, string fileType = "csv")
        {
            // Every failure path returns null, so callers need a single null check to cover
            // cancellation and missing, empty or unreadable files. A null fileType throws at
            // ToLower and ends in the outer catch, which shows a Revit task dialog.
            try
            {
                // Prompt the user to select a file
                if (!string.IsNullOrWhiteSpace(text) || !string.IsNullOrWhiteSpace(caption))
                {
                    // The prompt appears only if at least one of text or caption is non-blank; the
                    // other one falls back to a default wording.
                    MessageBox.Show(string.IsNullOrEmpty(text) ? "Please choose a file." : text,
                                    string.IsNullOrEmpty(caption) ? "Select File" : caption,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                }

                var openFileDialog = new OpenFileDialog
                {
                    Multiselect = false
                };

                // The comparison ignores case, so "JSON" also selects the JSON filter; any other
                // value gets the CSV filter. An all-files filter remains available as the second
                // choice in both cases.
                if (fileType.ToLower() == "json")
                {
                    openFileDialog.Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*";
                    openFileDialog.Title = "Open JSON File";
                }
                else
                {
                    openFileDialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                    openFileDialog.Title = "Open CSV File";
                }

                // A blank or nonexistent folder is skipped, and the dialog opens in its own
                // default location.
                if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
                {
                    openFileDialog.InitialDirectory = initialDirectory;
                }

                if (openFileDialog.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }

                var selectedFile = openFileDialog.FileName;

                if (string.IsNullOrWhiteSpace(selectedFile))
                {
                    MessageBox.Show("No file was selected.", "File Selection Error");
                    return null;
                }

                if (!File.Exists(selectedFile))
                {
                    MessageBox.Show("File does not exist: " + selectedFile, "File Not Found");
                    return null;
                }

                try
                {
                    // The file is opened only to read its length, which checks both that it can be
                    // opened and that it has content; a zero-byte file returns null.
                    using (var fs = File.OpenRead(selectedFile))
                    {
                        if (fs.Length == 0)
                        {
                            MessageBox.Show("File is empty: " + selectedFile, "Empty File");
                            return null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    InputOutput.Log("Error validating selected file:\n" + ex);
                    MessageBox.Show("Unable to open selected file. Please try another.", "File Error");
                    return null;
                }

                return selectedFile;
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error selecting file:\n" + ex);
                TaskDialog.Show("Error", $"Failed to select file.\n\n{ex.Message}");
                return null;
            }
        }
    }


    class CsvReader
    {
        /// <summary>
        /// Reads a CSV file and processes its lines using the provided delegate.
        /// </summary>
        /// <param name="filePath">Path to the CSV file</param>
        /// <param name="processLine">Delegate to process each line of the CSV.</param>
        /// <returns>Returns true if the file was read successfully, otherwise false.</returns>
        public static bool ReadCsvFile(string filePath, Action<string[], int, string> processLine)
        {
            // Returns false without calling the delegate when the path is empty, the file is
            // missing, or the header line is missing or blank.
            if (string.IsNullOrEmpty(filePath))
            {
                InputOutput.Log($"CSV file path is null or empty.");
                return false;
            }

            if (!File.Exists(filePath))
            {
                InputOutput.Log($"CSV file does not exist: {filePath}");
                return false;
            }

            try
            {
                using (var reader = new StreamReader(filePath))
                {
                    // Read the header and ignore it.
                    if (string.IsNullOrEmpty(reader.ReadLine()))
                    {
                        InputOutput.Log($"CSV file has no header: {filePath}");
                        return false;
                    }

                    const char D = ',';

                    var line = string.Empty;
                    // Starts at 1 for the header and is incremented before each data line, so the
                    // index passed on is the file's one-based line number; blank lines are skipped
                    // but still counted. For a header, then a blank line, then a data line, the
                    // delegate receives 3.
                    var lineIndex = 1; // First line in csv file.

                    while ((line = reader.ReadLine()) != null)
                    {
                        lineIndex++;
                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }

                        // Fields are split at every comma and passed on as raw text, without
                        // trimming.
                        var values = line.Split(D);

                        // A delegate failure is logged with its line number and reading goes on,
                        // so true is still returned when some lines failed.
                        try
                        {
                            processLine(values, lineIndex, filePath);
                        }
                        catch (Exception ex)
                        {
                            InputOutput.Log($"Error processing line {lineIndex} in file {filePath}: {ex.Message}");
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error reading CSV file {filePath}: {ex.Message}");
                return false;
            }
        }
    }


    public class MhatJsonUtility
    {
        /// <summary>
        /// Reads MHAT JSON file and deserializes it into MhatProjectDto object.
        /// </summary>
        /// <param name="jsonPath">Path to the MHAT JSON file</param>
        /// <returns>MhatProjectDto object or null if file doesn't exist or reading fails</returns>
        public static MhatProjectDto ReadMhatJson(string jsonPath)
        {
            // Returns null for an empty path, a missing file, unreadable JSON, or a document
            // without an mhat section; only a parsed object with mhat present is returned. The
            // System.Text.Json deserializer matches property names case-sensitively by default.
            try
            {
                if (string.IsNullOrEmpty(jsonPath))
                {
                    InputOutput.Log($"MHAT JSON file path is null or empty.");
                    return null;
                }

                if (!File.Exists(jsonPath))
                {
                    InputOutput.Log($"MHAT JSON file does not exist: {jsonPath}");
                    return null;
                }

                var jsonContent = File.ReadAllText(jsonPath);
                var mhatData = System.Text.Json.JsonSerializer.Deserialize<MhatProjectDto>(jsonContent);

                if (mhatData?.mhat == null)
                {
                    InputOutput.Log($"Invalid MHAT JSON format in file: {jsonPath}");
                    return null;
                }

                InputOutput.Log($"Successfully read MHAT JSON from: {jsonPath}");
                return mhatData;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error reading MHAT JSON file {jsonPath}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Writes MhatProjectDto object to JSON file.
        /// </summary>
        /// <param name="mhatData">MhatProjectDto object to write</param>
        /// <param name="jsonPath">Output path for the JSON file</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool WriteMhatJson(MhatProjectDto mhatData, string jsonPath)
        {
            // Returns false for null data or an empty path, and true only after the file is
            // written; exceptions are logged and turned into false.
            try
            {
                if (mhatData == null)
                {
                    InputOutput.Log($"MHAT data is null, cannot write to file.");
                    return false;
                }

                if (string.IsNullOrEmpty(jsonPath))
                {
                    InputOutput.Log($"MHAT JSON file path is null or empty.");
                    return false;
                }

                // A bare file name has no directory part, so nothing is created and the file is
                // written relative to the current working directory.
                var directoryPath = Path.GetDirectoryName(jsonPath);
                if (!string.IsNullOrEmpty(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                var options = new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                };

                // Uses System.Text.Json with default naming, the same serializer ReadMhatJson
                // reads with, so property names round-trip between the two methods.
                var jsonContent = System.Text.Json.JsonSerializer.Serialize(mhatData, options);
                File.WriteAllText(jsonPath, jsonContent);

                InputOutput.Log($"Successfully wrote MHAT JSON to: {jsonPath}");
                return true;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error writing MHAT JSON file {jsonPath}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads existing accepted values from MHAT JSON file for preservation during re-computation.
        /// </summary>
        /// <param name="jsonPath">Path to the existing MHAT JSON file</param>
        /// <returns>Dictionary with element pair keys and their accepted values and ranking type</returns>
        public static Dictionary<(string elementA, string elementB), (string rankingType, bool accepted)> ReadExistingAcceptedValues(string jsonPath)
        {
            // The result is never null: a missing file, an unreadable file or a parse error all
            // yield an empty dictionary.
            var result = new Dictionary<(string, string), (string, bool)>();

            try
            {
                if (!File.Exists(jsonPath))
                {
                    return result;
                }

                var existingData = ReadMhatJson(jsonPath);
                if (existingData?.mhat == null)
                {
                    return result;
                }

                // Each pair is stored under both element orders, so a lookup succeeds whichever
                // element comes first. The four categories are read in a fixed order and later
                // ones overwrite earlier entries: a pair listed in both disconnection_pairs and
                // wall_enclosed_elements ends up tagged wall_enclosed_elements, with that
                // category's accepted flag.
                if (existingData.mhat.disconnection_pairs != null)
                {
                    foreach (var pair in existingData.mhat.disconnection_pairs)
                    {
                        var key = (pair.elementA_uid, pair.elementB_uid);
                        var reverseKey = (pair.elementB_uid, pair.elementA_uid);
                        result[key] = ("disconnection_pairs", pair.accepted);
                        result[reverseKey] = ("disconnection_pairs", pair.accepted);
                    }
                }

                if (existingData.mhat.invalid_located_elements != null)
                {
                    foreach (var pair in existingData.mhat.invalid_located_elements)
                    {
                        var key = (pair.elementA_uid, pair.elementB_uid);
                        var reverseKey = (pair.elementB_uid, pair.elementA_uid);
                        result[key] = ("invalid_located_elements", pair.accepted);
                        result[reverseKey] = ("invalid_located_elements", pair.accepted);
                    }
                }

                if (existingData.mhat.wall_clashing_element_pair != null)
                {
                    foreach (var pair in existingData.mhat.wall_clashing_element_pair)
                    {
                        var key = (pair.elementA_uid, pair.elementB_uid);
                        var reverseKey = (pair.elementB_uid, pair.elementA_uid);
                        result[key] = ("wall_clashing_element_pair", pair.accepted);
                        result[reverseKey] = ("wall_clashing_element_pair", pair.accepted);
                    }
                }

                if (existingData.mhat.wall_enclosed_elements != null)
                {
                    foreach (var pair in existingData.mhat.wall_enclosed_elements)
                    {
                        var key = (pair.elementA_uid, pair.elementB_uid);
                        var reverseKey = (pair.elementB_uid, pair.elementA_uid);
                        result[key] = ("wall_enclosed_elements", pair.accepted);
                        result[reverseKey] = ("wall_enclosed_elements", pair.accepted);
                    }
                }

                // The count is halved because each pair was entered under two keys.
                InputOutput.Log($"Loaded {result.Count / 2} existing accepted values from MHAT JSON.");
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error reading existing accepted values from MHAT JSON: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Gets the appropriate MHAT JSON file path based on project name.
        /// </summary>
        /// <param name="projectName">Project name (can include extension and _detached suffix)</param>
        /// <returns>File path to MHAT JSON file</returns>
        public static string GetMhatJsonPath(string projectName)
        {
            // Builds a fixed subfolder of Downloads under the user profile and creates it on every
            // call, so the folder of the returned path exists.
            var downloadsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads", "solnetro"
            );
            Directory.CreateDirectory(downloadsPath);

            var sanitizedProjectName = SanitizeProjectName(projectName);
            // For "My Project_detached.rvt" the file name becomes MHAT_My_Project.json.
            var mhatFileName = $"MHAT_{sanitizedProjectName}.json";

            return Path.Combine(downloadsPath, mhatFileName);
        }

        /// <summary>
        /// Sanitizes project name by removing extensions, _detached suffix, spaces, and special characters.
        /// </summary>
        private static string SanitizeProjectName(string projectName)
        {
            // Blank input, or a name that sanitizing reduces to nothing, maps to "Unknown", so the
            // file name always has a project part.
            if (string.IsNullOrWhiteSpace(projectName))
            {
                return "Unknown";
            }

            // Drops any folder part and only the last extension, so "A.B.rvt" becomes "A.B", whose
            // dot is later turned into an underscore to give "A_B".
            projectName = Path.GetFileNameWithoutExtension(projectName);

            // The suffix match ignores case, so "_DETACHED" also matches. It runs after the
            // extension is removed, so "Model_detached.rvt" loses both and becomes "Model".
            if (projectName.EndsWith("_detached", StringComparison.OrdinalIgnoreCase))
            {
                projectName = projectName.Substring(0, projectName.Length - "_detached".Length);
            }

            foreach (var c in Path.GetInvalidFileNameChars())
            {
                projectName = projectName.Replace(c.ToString(), "");
            }

            // Spaces, dots and commas become underscores, then leading and trailing underscores
            // are trimmed, so "_A B_" ends as "A_B".
            projectName = projectName.Replace(" ", "_")
                                   .Replace(".", "_")
                                   .Replace(",", "_")
                                   .Trim('_');

            if (string.IsNullOrWhiteSpace(projectName))
            {
                return "Unknown";
            }

            return projectName;
        }
    }

    public class HubarocUtils
    {
        /// <summary>
        /// Retrieves the stored user token from the Credential Manager.
        /// </summary>
        /// <returns>The stored user token.</returns>
        public static string GetRevitUserToken()
        {
            // Returns null when no credential is stored under the target or when loading throws;
            // the token is read from the credential's Password field.
            string token = null;
            try
            {
                using (var cred = new Credential { Target = "RevitUserToken" })
                {
                    if (cred.Load())
                    {
                        token = cred.Password;
                    }

                    return token;
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log("Credential loading failed:\n" + ex);
                return null;
            }
        }

        /// <summary>
        /// Finds the rows that clash between what each element of the given row has been resolved
        /// into. Both element uids are expanded to their final elements, each side's final elements
        /// are mapped to the union of their row indexes, and the two index sets are intersected.
        /// For final sides {A1, A3} with rows {1, 4, 7} and {B1} with rows {4, 9}, only row 4 is
        /// returned. Indexes from the mapping are used directly, so they must be valid for
        /// samrocMainRows.
        /// </summary>
        public static List<CalvefenMainRow> GetFinalClashingSamrocRows(CalvefenMainRow samrocRow, Dictionary<string, List<int>> elementToSamrocRowsIndexMapping, List<CalvefenMainRow> samrocMainRows)
        {
            try
            {
                var elementUid1 = samrocRow.Element1UID;
                var elementUid2 = samrocRow.Element2UID;

                var final1 = GetFinalElementsMadeFromElement(elementUid1, elementToSamrocRowsIndexMapping, samrocMainRows);
                var final2 = GetFinalElementsMadeFromElement(elementUid2, elementToSamrocRowsIndexMapping, samrocMainRows);

                var idx1 = new HashSet<int>();
                var idx2 = new HashSet<int>();

                foreach (var uid1 in final1)
                {
                    if (elementToSamrocRowsIndexMapping.TryGetValue(uid1, out var rowIndexes))
                    {
                        foreach (var idx in rowIndexes)
                        {
                            idx1.Add(idx);
                        }
                    }
                }

                foreach (var uid2 in final2)
                {
                    if (elementToSamrocRowsIndexMapping.TryGetValue(uid2, out var rowIndexes))
                    {
                        foreach (var idx in rowIndexes)
                        {
                            idx2.Add(idx);
                        }
                    }
                }

                // Only rows containing a final element from each side survive; the result order
                // follows the hash set, not the row order.
                idx1.IntersectWith(idx2);

                var finalSamrocRows = new List<CalvefenMainRow>();
                foreach (var idx in idx1)
                {
                    finalSamrocRows.Add(samrocMainRows[idx]);
                }

                return finalSamrocRows;
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in GetFinalSamrocRows: " + ex.Message);
                // Callers receive a plain Exception that carries only the original message.
                throw new Exception("Error in GetFinalSamrocRows: " + ex.Message);
            }
        }

        /// <summary>
        /// Reduces the rows from GetFinalClashingSamrocRows to distinct element pairs, treating (A,
        /// B) and (B, A) as the same pair; the first orientation encountered is the one kept.
        /// </summary>
        public static HashSet<(string, string)> GetFinalClashingElementPairs(CalvefenMainRow samrocRow, Dictionary<string, List<int>> elementToSamrocRowsIndexMapping, List<CalvefenMainRow> samrocMainRows)
        {
            try
            {
                var finalSamrocRows = GetFinalClashingSamrocRows(samrocRow, elementToSamrocRowsIndexMapping, samrocMainRows);

                var finalClashingElementPairs = new HashSet<(string, string)>();

                foreach (var _samrocRow in finalSamrocRows)
                {
                    if (!finalClashingElementPairs.Contains((_samrocRow.Element1UID, _samrocRow.Element2UID)) &&
                        !finalClashingElementPairs.Contains((_samrocRow.Element2UID, _samrocRow.Element1UID)))
                    {
                        finalClashingElementPairs.Add((_samrocRow.Element1UID, _samrocRow.Element2UID));
                    }
                }

                return finalClashingElementPairs;
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in GetFinalSamrocRows: " + ex.Message);
                throw new Exception("Error in GetFinalSamrocRows: " + ex.Message);
            }
        }

        /// <summary>
        /// Breadth-first expansion of an element through resolution children: each element is
        /// looked up in the first row its uid maps to, and if that row's Resolution lists children
        /// for it, those children are queued in its place. Elements that cannot be expanded become
        /// final. For A whose row lists Children[A] = {A1, A2}, where A1 has no rows and A2's row
        /// lists {A3}, the result is {A1, A3}.
        /// </summary>
        public static HashSet<string> GetFinalElementsMadeFromElement(string elementUid, Dictionary<string, List<int>> elementToSamrocRowsIndexMapping, List<CalvefenMainRow> samrocMainRows)
        {
            try
            {
                var queue = new Queue<string>();
                queue.Enqueue(elementUid);

                // Marks elements already queued, so cycles among children terminate and a shared
                // child is expanded only once.
                var seen = new HashSet<string> { elementUid };
                var finalElements = new HashSet<string>();

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();

                    if (!elementToSamrocRowsIndexMapping.TryGetValue(current, out var rowIndexes) ||
                        rowIndexes == null ||
                        rowIndexes.Count == 0)
                    {
                        finalElements.Add(current);
                        continue;
                    }

                    // Only the first row mapped to the element is consulted; children listed in
                    // its other rows are not followed.
                    var rowIndex = rowIndexes[0];
                    // An index outside the row list stops expansion at this element instead of
                    // throwing.
                    if (rowIndex < 0 || rowIndex >= samrocMainRows.Count)
                    {
                        finalElements.Add(current);
                        continue;
                    }

                    var row = samrocMainRows[rowIndex];
                    if (row.Resolution == null ||
                        row.Resolution.Children == null ||
                        row.Resolution.Children.Count == 0)
                    {
                        finalElements.Add(current);
                        continue;
                    }

                    if (!row.Resolution.Children.TryGetValue(current, out var childSet) ||
                        childSet == null ||
                        childSet.Count == 0)
                    {
                        finalElements.Add(current);
                        continue;
                    }

                    bool expanded = false;
                    foreach (var child in childSet)
                    {
                        if (!seen.Contains(child))
                        {
                            queue.Enqueue(child);
                            seen.Add(child);
                            expanded = true;
                        }
                    }

                    // When every child has already been seen, the element itself is kept as final,
                    // so it still appears in the result.
                    if (!expanded)
                    {
                        finalElements.Add(current);
                    }
                }

                return finalElements;
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in GetFinalElementsMadeFromElement: " + ex.Message);
                throw new Exception("Error in GetFinalElementsMadeFromElement: " + ex.Message);
            }
        }
    }
}
