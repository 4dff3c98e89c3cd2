/*
 * Maps each CatName value to the set of labels that may name it in project lists, and picks out
 * the enum values whose EnumMember text marks them as execution properties. GetSynonyms is the
 * single switch behind every static property, so each property read builds a fresh SynonymSet.
 * GetExecutionPropertiesSynonyms calls GetEnumMemberAttrValue on every CatName and keeps the
 * result in a static field shared by all callers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

using OBVATO.Cat.Core.Utils.Synonyms;



namespace OBVATO.Cat.Core.Projects
{
	/// <summary>
	/// Property synonyms
	/// </summary>
	public static class CatSynonym
	{
		/// <summary>
		/// Each of these properties calls GetSynonyms on every read; for example Timeout yields a
		/// new set holding "Timeout" and "Timeout in Seconds".
		/// </summary>
		public static SynonymSet FirstQuery => GetSynonyms(CatName.FirstQuery);

		public static SynonymSet SecondQuery => GetSynonyms(CatName.SecondQuery);

		public static SynonymSet FirstDataSource => GetSynonyms(CatName.FirstDataSource);

		public static SynonymSet SecondDataSource => GetSynonyms(CatName.SecondDataSource);

		public static SynonymSet Query => GetSynonyms(CatName.Query);

		public static SynonymSet ConnectionString => GetSynonyms(CatName.ConnectionString); 

		public static SynonymSet File => GetSynonyms(CatName.File); 

		public static SynonymSet Directory => GetSynonyms(CatName.Directory);

		public static SynonymSet Timeout => GetSynonyms(CatName.Timeout);

		public static SynonymSet MaximumErrorsLogged => GetSynonyms(CatName.MaximumErrorsLogged);   

		public static SynonymSet Expectation => GetSynonyms(CatName.Expectation);	 

		public static SynonymSet MaximumSampleColumnLength => GetSynonyms(CatName.MaximumSampleColumnLength);

		public static SynonymSet Provider => GetSynonyms(CatName.Provider);




		/// <summary>
		/// Returns the labels for one CatName through a switch with one case per supported value.
		/// Any value without a case reaches default and throws System.Exception naming that value,
		/// so a caller must only pass values listed here.
		/// </summary>
		public static SynonymSet GetSynonyms(CatName catProperty)
		{
			SynonymSet synonyms;

			switch (catProperty)
			{

				// column
				case CatName.TestSuite:
					synonyms = new SynonymSet("Suite", "Test Suite");
					break;
				case CatName.TestOrder:
					synonyms = new SynonymSet("Order", "Test Order");
					break;
				case CatName.TestCase:
					synonyms = new SynonymSet("Test Case");
					break;
				case CatName.TestName:
					synonyms = new SynonymSet("Name", "Test Name");
					break;
				case CatName.TestFullName:
					synonyms = new SynonymSet("Test Full Name", "Full Name");
					break;
				case CatName.TestDescription:
					synonyms = new SynonymSet("Description");
					break;
				case CatName.TestMetadata:
					synonyms = new SynonymSet("Metadata", "Test Metadata");
					break;
				case CatName.TestKey:
					synonyms = new SynonymSet("Key");
					break;
				case CatName.TestTags:
					synonyms = new SynonymSet("Tags", "Test Tags");
					break;
				case CatName.ExecutionGuid:
					synonyms = new SynonymSet("Execution Guid", "Execution ID");
					break;
				case CatName.Project:
					synonyms = new SynonymSet("Project", "Project Name");
					break;
				case CatName.TestResult:
					synonyms = new SynonymSet("Test Result", "Result");
					break;
				case CatName.StartedOn:
					synonyms = new SynonymSet("Started On", "Started");
					break;
				case CatName.FinishedOn:
					synonyms = new SynonymSet("Finished On", "Finished");
					break;
				case CatName.Exception:
					synonyms = new SynonymSet("Exception");
					break;
				case CatName.Message:
					synonyms = new SynonymSet("Message");
					break;
				case CatName.ThreadNumber:
					synonyms = new SynonymSet("Thread Number", "Thread");
					break;		 

				// row
				case CatName.Query:
					synonyms = new SynonymSet("Query");
					break;
				// FirstDataSource also takes the short label "Data Source", and FirstQuery also
				// takes "Query", the label of the Query case, so the first of each pair answers to
				// the short name and these sets overlap.
				case CatName.FirstDataSource:
					synonyms = new SynonymSet("First Data Source", "Data Source");
					break;
				case CatName.FirstQuery:
					synonyms = new SynonymSet("First Query", "Query");
					break;
				case CatName.SecondDataSource:
					synonyms = new SynonymSet("Second Data Source");
					break;
				case CatName.SecondQuery:
					synonyms = new SynonymSet("Second Query");
					break;
				case CatName.Expectation:
					synonyms = new SynonymSet("Expectation");
					break;
				case CatName.Threads:
					synonyms = new SynonymSet("Threads");
					break;
				case CatName.Timeout:
					synonyms = new SynonymSet("Timeout", "Timeout in Seconds");
					break;
				case CatName.MaximumErrorsLogged:
					synonyms = new SynonymSet("Maximum Errors Logged");
					break;
				case CatName.ConnectionString:
					synonyms = new SynonymSet("Connection String");
					break;
				// File and Directory both start with "Connection String", the same label
				// ConnectionString uses, followed by their own names.
				case CatName.File:
					synonyms = new SynonymSet("Connection String","File Path");
					break;
				case CatName.Directory:
					synonyms = new SynonymSet("Connection String","Directory","Folder");
					break;
				case CatName.LogNumberOfErrors:
					synonyms = new SynonymSet("Log Number of Errors");
					break;
				case CatName.NumberOfErrors:
					synonyms = new SynonymSet("Number of Errors");
					break;
				case CatName.RawMessage:
					synonyms = new SynonymSet("Raw Message");
					break;
				case CatName.MaximumSampleColumnLength:
					synonyms = new SynonymSet("Maximum Sample Column Length");
					break;
				case CatName.Provider:
					synonyms = new SynonymSet("Provider");
					break;

				default:
					throw new System.Exception($"Synonyms for property {catProperty} are not defined.");
			}
			return synonyms;
		}


		/// <summary>
		/// Looks up the enum field named by enumVal through reflection and returns the Value of its
		/// EnumMemberAttribute. It returns null when the field has no such attribute, or when
		/// ToString gives text that names no field, such as an undefined numeric value, because
		/// GetMember then returns an empty array.
		/// </summary>
		public static string GetEnumMemberAttrValue(CatName enumVal)
		{
			var enumType = typeof(CatName);
			var memInfo = enumType.GetMember(enumVal.ToString());
			var attr = memInfo.FirstOrDefault()?.GetCustomAttributes(false).OfType<EnumMemberAttribute>().FirstOrDefault();
			return attr?.Value;
		}

		/// <summary>
		/// Execution properties synonyms are those beginning with keywords "test_" or "execution_"
		/// </summary>
		static List<CatName> executionPropertiesNames;
		/// <summary>
		/// The list is built once and cached; it is published only when filled, so two first
		/// callers on different threads may both build it but never see it half built.
		/// </summary>
		public static IEnumerable<CatName> GetExecutionPropertiesSynonyms()
		{
			if (executionPropertiesNames is not null) 
				return executionPropertiesNames;

			// execution properties begin with test_ or execution_
			var names = new List<CatName>();

			// enumerate all catNames
			foreach (CatName catName in System.Enum.GetValues(typeof(CatName)))
			{
				var synonymName = GetEnumMemberAttrValue(catName);
				if (synonymName is not null)
				{
					// Matching uses the current culture and ignores case, so an attribute value
					// such as "Test_Name" or "EXECUTION_GUID" counts. Values without the attribute
					// were skipped by the null check above.
					if (synonymName.StartsWith("test_", System.StringComparison.CurrentCultureIgnoreCase) 
						|| (synonymName.StartsWith("execution_", System.StringComparison.CurrentCultureIgnoreCase)))
					{
						names.Add(catName);
					}
				}
					
			}

			// Assigns the cache and returns the same list, so later calls reuse it without reading
			// attributes again.
			return executionPropertiesNames = names;
		}
	}
}
