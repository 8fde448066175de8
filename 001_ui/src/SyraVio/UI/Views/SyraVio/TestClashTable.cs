/*
 * Turns a dictionary of element-pair results into numbered display rows, keeping only pairs whose
 * severity reaches the tolerance and marking flagged pairs as verified; ClashList holds the
 * result, and the parameterless constructor leaves it empty.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using Run;

namespace SyraVio.UI.Views.SyraVio
{
    public class TestClashTable
    {
        public List<ClashDisplayEntry> ClashList { get; set; } = new List<ClashDisplayEntry>();
        public TestClashTable()
        {

        }

        /// <summary>
        /// Keys name the two elements and values hold the severity and a flag; Conversion must
        /// contain both element strings of every kept pair, since a missing key throws.
        /// </summary>
        public TestClashTable(Dictionary<(string, string), (double, bool)> allClashes, double tolerance, Dictionary<string, long> Conversion)
        {

            // Counts only kept rows, so with tolerance 0.5 and severities 0.2, 0.7, 0.9 the rows
            // become Clash 1 and Clash 2, in dictionary enumeration order.
            int clashId = 1;
            foreach (var pair in allClashes)
            {

                if (pair.Value.Item1 >= tolerance)
                {


                    if (pair.Value.Item2)
                    {
                        ClashList.Add(new ClashDisplayEntry
                        {

                            Name = $"Clash {clashId++}",
                            Element1 = pair.Key.Item1,
                            Element2 = pair.Key.Item2,
                            Severity = pair.Value.Item1,
                            Status = ClashStatus.Verified,
                            ElementToDisplay1 = Conversion[pair.Key.Item1],
                            ElementToDisplay2 = Conversion[pair.Key.Item2],
                        });
                    }
                    else
                    {
                        // The unflagged branch leaves Status at the enum's default value.
                        ClashList.Add(new ClashDisplayEntry
                        {

                            Name = $"Clash {clashId++}",
                            Element1 = pair.Key.Item1,
                            Element2 = pair.Key.Item2,
                            Severity = pair.Value.Item1,
                            ElementToDisplay1 = Conversion[pair.Key.Item1],
                            ElementToDisplay2 = Conversion[pair.Key.Item2],

                        });
                    }
                }


            }
        }

    }
}
