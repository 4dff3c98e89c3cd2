/*
 * Holds a loaded project: the data source, test and query lists it was built from, its outputs,
 * its path information and its thread setting. The flattened DataSources, Tests, Queries and
 * TestTemplates collections and TestGeneratorResults start empty in the constructor and have
 * internal or public setters. GetSummary reports counts from both the lists and these collections
 * as readable text.
 */
using OBVATO.Cat.Core.Outputs;
using OBVATO.Cat.Core.Projects.Lists;
using OBVATO.Cat.Core.Projects.Loaders;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;



namespace OBVATO.Cat.Core.Projects
{
	public class Project
	{
		public Project(List<DataSourceList> dataSourceLists, List<TestList> testLists, List<QueryList> queryLists, List<OutputDefinition> outputs, string threadsRaw, ProjectPathInfo projectPathInfo)
		{
			this.DataSourceLists = dataSourceLists;
			this.TestLists = testLists;
			this.QueryLists = queryLists;
			// These collections start empty here, so GetSummary reports zero data sources or tests
			// until they are filled.
			this.DataSources = new List<DataSourceDefinition>();
			this.Tests = new List<TestDefinition>();
			this.Queries = new List<QueryDefinition>();
            this.TestTemplates = new List<TestDefinition>();
			this.Outputs = outputs;
            this.ProjectPathInfo = projectPathInfo;
			this.TestGeneratorResults = new List<TestGeneratorResultItem>();
			this.ThreadsRaw = threadsRaw;
            this.ProjectDataSet = new ProjectDataSet();
        }


		public List<TestGeneratorResultItem> TestGeneratorResults;

		public List<DataSourceList> DataSourceLists { get; internal set;}
		public List<TestList> TestLists { get; internal set; }
		public List<QueryList> QueryLists { get; internal set; }
        public List<DataSourceDefinition> DataSources { get; internal set; }
        public List<TestDefinition> Tests { get; internal set; }
        public List<QueryDefinition> Queries { get; internal set; }
		public List<TestDefinition> TestTemplates { get; internal set; }


        public List<OutputDefinition> Outputs { get; internal set; }

       
      
        public ProjectPathInfo ProjectPathInfo { get; set; }


        public string ThreadsRaw { get; set; }
        /// <summary>
        /// Expands environment variables in ThreadsRaw before parsing, so "%WORKERS%" works when
        /// that variable holds a number. A null ThreadsRaw means 1, and text that is not an integer
        /// makes int.Parse throw FormatException on each read.
        /// </summary>
        public int Threads => int.Parse(Environment.ExpandEnvironmentVariables(ThreadsRaw ?? "1"));
        public ProjectDataSet ProjectDataSet { get; internal set; }


		public string GetSummary()
		{
			// Path.GetFileName and Path.GetDirectoryName return null for a null path, so a missing
			// ProjectPathInfo prints empty names instead of failing.
			var projectFileName = Path.GetFileName(ProjectPathInfo?.ResolvedPath) ?? "";
			// The folder that holds the project file.
			var projectFolder = Path.GetDirectoryName(ProjectPathInfo?.ResolvedPath) ?? "";

			var sb = new System.Text.StringBuilder();
			sb.AppendLine($"Open project: {projectFileName}" );
			sb.AppendLine($"\tIn folder: {projectFolder}");
			sb.AppendLine($"\tWorking directory: {ProjectPathInfo?.ResolvedDirectory}");

			// datasources
			var totalDataSourceLists = DataSourceLists.Count;
			// Distinct removes repeated provider strings, so three lists with the same
			// ProviderNameAndVersion print it only once.
			var dataSourceSchemaProviders = string.Join(", ", DataSourceLists.Select(l => l.ProviderNameAndVersion).Distinct());
			sb.AppendLine($"\tLoaded {DataSources.Count} data sources from {totalDataSourceLists} lists ({dataSourceSchemaProviders}).");

			// tests
			var totalTestLists = TestLists.Count;
			var testSchemaProviders = string.Join(", ", TestLists.Select(l => l.ProviderNameAndVersion).Distinct());
			sb.AppendLine($"\tLoaded {Tests.Count} tests from {totalTestLists} lists ({testSchemaProviders}).");

			// output definitions
			var outputsReport = $"\tDefined outputs:";
			foreach (var g in Outputs)
			{
				outputsReport += System.Environment.NewLine + "\t\t" + g.Format + " -> " + g.Path;
			}
			// The outputs text is built even when there are no outputs, but it is appended only
			// when at least one output exists.
			if (!Outputs.Any())
			{
				sb.AppendLine($"\tNo outputs were defined.");
			}
			else
			{
				sb.AppendLine(outputsReport);
			}

			
			return sb.ToString();
		}



    }











}
