/*
 * Reads two kinds of mapping file into memory. One is a JSON array of objects that pair a built-in
 * category name with an IFC type and an English name. The other is a tab-separated table of IFC
 * class mappings. The JSON reader logs a missing file, malformed JSON or an IO error to the
 * console and returns an empty dictionary instead of throwing. The tab reader has no such
 * handling, so its read failures reach the caller. CategoryMappingValue is the value type of the
 * JSON dictionary.
 */
using TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Exceptions;
using TaltaTor.RevitAddin.Integrations.Revit.Utils;
using System.Text.Json;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.Ifc;

namespace TaltaTor.RevitAddin.Integrations.Revit
{
    public class DictionaryForCategoryMapping
    {
        public Dictionary<string, CategoryMappingValue> ReadJsonFileToDictionary(string filePath)
        {
            var dictionary = new Dictionary<string, CategoryMappingValue>();

            Console.WriteLine("Attempting to read from file: " + filePath);

            try
            {
                if (!File.Exists(filePath))
                {
                    Console.WriteLine("File does not exist.");
                    return dictionary;
                }

                string jsonString = File.ReadAllText(filePath);
                // Expects an array of flat string-to-string objects; a non-string value makes
                // Deserialize throw a JsonException, which the catch below logs.
                var jsonData = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(jsonString);

                foreach (var item in jsonData)
                {
                    // Check for key and value presence
                    if (item.ContainsKey("built_in_category") && item.ContainsKey("ifc_type") && item.ContainsKey("english_name"))
                    {
                        // Trim to remove any trailing spaces or tabs
                        var key = item["built_in_category"].Trim();
                        // Keys and values are trimmed, so ' OST_Walls ' and 'OST_Walls' end up as
                        // the same key.
                        var ifc_value = item["ifc_type"].Trim();
                        var english_value = item["english_name"].Trim();
                        
                        CategoryMappingValue categoryValue = new CategoryMappingValue { IfcType = ifc_value, EnglishName = english_value };
                        // Debugging output
                        Console.WriteLine($"Parsed key: '{key}', value: '{ifc_value}, {english_value}'");

                        // Add to dictionary if the key doesn't exist already
                        if (!dictionary.ContainsKey(key))
                        {
                            // The first entry for a key is kept; later duplicates are only logged.
                            dictionary.Add(key, categoryValue);
                            Console.WriteLine($"Added key: '{key}', value: '{ifc_value} ,  {english_value}'");

                        }
                        else
                        {
                            Console.WriteLine($"Duplicate key found: '{key}'. Skipping.");
                        }
                    }
                    else
                    {
                        // An object missing any of the three keys is skipped, and the loop
                        // continues with the next one.
                        Console.WriteLine("Invalid JSON object: Missing required keys.");
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                Console.WriteLine("File not found: " + filePath + ". Exception: " + ex.Message);
            }
            catch (JsonException ex)
            {
                Console.WriteLine("Invalid JSON format in file: " + filePath + ". Exception: " + ex.Message);
            }
            catch (IOException ex)
            {
                Console.WriteLine("An error occurred while reading the file: " + ex.Message);
            }

            return dictionary;
        }
        /// <summary>
        /// Parses a tab-separated file into IfcMapping entries, one per data line. Columns 0 to 3
        /// are required, and columns 4 to 6 are optional and become null when absent. For example,
        /// 'Walls\t\tIfcWall\tSOLIDWALL' gives Category Walls, an empty Subcategory, IfcClassName
        /// IfcWall and PredefinedTypeName SOLIDWALL. Blank lines and lines starting with # are
        /// ignored.
        /// </summary>
        public List<IfcMapping> Mapping(string filePath)
        {
            var mappingList = new List<IfcMapping>();
            
            // ReadLines reads the file lazily as the loop runs, and an exception from opening or
            // reading it is not caught here.
            var lines = File.ReadLines(filePath);

            foreach (var line in lines)
            {
                // Skip empty or invalid lines
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                {
                    continue;
                }

                // Split the line by tab character ('\t')
                var values = line.Split('\t');

                // Ensure the line has at least 4 columns
                if (values.Length < 4)
                {
                    continue;
                }

                // Create an IfcMapping object
                if (values[2] != "")
                {
                    // A row whose IFC class column is empty is dropped even when it has four or
                    // more columns.
                    var mapping = new IfcMapping
                    {
                        Category = values[0],
                        Subcategory = values[1],
                        IfcClassName = values[2],
                        PredefinedTypeName = values[3],
                        CategoryId = values.Length > 4 ? values[4] : null,
                        UserDefinedType = values.Length > 5 ? values[5] : null,
                        IfcClassNameOptional = values.Length > 6 ? values[6] : null,
                    };

                    // Add to the list
                    mappingList.Add(mapping);
                }
            }

            return mappingList;
        }
    }

    /// <summary>
    /// Value stored under each built-in category key by ReadJsonFileToDictionary, holding the
    /// trimmed ifc_type and english_name strings.
    /// </summary>
    public class CategoryMappingValue
    {
        public string IfcType { get; set; }
        public string EnglishName { get; set; }
    }
}
