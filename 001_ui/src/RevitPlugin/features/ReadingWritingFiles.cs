using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace RevitPlugin.features
{
    public static class ReadingWritingFiles
    {

        /// <summary>
        /// Returns the second and third columns of each row as a pair and ignores the first column.
        /// The list is empty if the dialog is cancelled.
        /// </summary>
        public static List<(long, long)> ReadCSV()
        {
            // create list of key value pairs
            List<(long, long)> pipeIDs = new List<(long, long)>();

            // open csv

            // Create OpenFileDialog instance
            OpenFileDialog openFileDialog = new OpenFileDialog();

            // Set filter options and filter index
            openFileDialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
            openFileDialog.Title = "Open CSV File";

            // Show dialog and check if user selected a file
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                using (StreamReader reader = new StreamReader(openFileDialog.FileName))
                {
                    // Skip the header line
                    reader.ReadLine();

                    // read csv rows
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // split by commas
                        string[] fields = line.Split(',');
                        // only rows with exactly three fields are read
                        if (fields.Length == 3)
                        {
                            try
                            {
                                long a = long.Parse(fields[1]);
                                long b = long.Parse(fields[2]);

                                pipeIDs.Add((a, b));
                            }
                            catch (FormatException)
                            {
                                // Handle parsing error
                                MessageBox.Show("Some fields are not correctly formatted. Please check the CSV file.", "Format Error");
                                // On the first badly formatted row reading stops, and the rows
                                // parsed before it are still returned.
                                break;
                            }
                        }
                    }
                }
                return pipeIDs;
            }
            else
            {
                return pipeIDs;
            }
        }
    }


}
