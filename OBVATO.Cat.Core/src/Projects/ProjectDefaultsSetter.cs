/*
 * Gives a default name to every data source, test and query list whose name is blank. The name is
 * built from the list's position, its provider and, for file providers, the data file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OBVATO.Cat.Core.Projects
{
    public class ProjectDefaultsSetter : IProjectDefaultsSetter
    {
        private readonly Random random = new();
        private readonly string[] fileProviders = ["csv", "csvoledb", "excel", "exceloledb", "yaml"];

        public void SetDefaults(Project project)
        {
            SetListNames(project.DataSourceLists);
            SetListNames(project.TestLists);
            SetListNames(project.QueryLists);
        }

        private void SetListNames<T>(IEnumerable<T> lists) where T : Projects.Lists.IProjectList
        {
            // The counter advances for every list, named or not, so the number is the list's
            // 1-based position within its collection.
            var i = 0;
            foreach (var list in lists)
            {
                i++;

                // if list name is empty, set its default
                if (string.IsNullOrWhiteSpace(list.Name))
                {
                    string newName;
                    // Takes the text before '@' in the provider. For example, a third list with
                    // provider "csv@1" and connection string "data/tests.csv" becomes "#03 - csv
                    // tests", while "SqlServer@2" becomes "#03 - SqlServer origin".
                    var provider = list.ProviderNameAndVersion.Split('@')[0].Trim();
                    if (fileProviders.Contains(provider.ToLower()))
                    {
                        var dataFileName = Path.GetFileNameWithoutExtension(list.ConnectionString);
                        newName = $"#{i:00} - {provider} {dataFileName}";
                    }
                    else
                    {
                        newName = $"#{i:00} - {provider} origin";
                    }

                    // if new name exists, append 3 random chars
                    if (lists.Any(l => (l.Name ?? "").Equals(newName, System.StringComparison.InvariantCultureIgnoreCase)))
                    {
                        newName = $"{newName}-{GenerateRandomSuffix(random, 3)}";
                    }

                    list.Name = newName;
                }
            }
        }

        /// <summary>
        /// Picks length characters independently from 26 lowercase letters and 10 digits.
        /// </summary>
        private static string GenerateRandomSuffix(Random random, int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
