/*
 * Builds a JUnit-style XML report from a TestExecutionSummary once the run is complete, then
 * writes it to the file path resolved in the constructor. Results are grouped twice: first by
 * TestSuite, then by TestCase within each suite. Each test case group becomes a "testsuite"
 * element nested inside its suite's "testsuite" element, and it holds one "testcase" element per
 * result. The counts, timestamps and durations are derived separately at the suite level and at
 * the case level from the matching results.
 */
using OBVATO.Cat.Core.Utils.FilePathResolver;
using OBVATO.Cat.Core.Executors;
using Serilog;
using System;
using System.Globalization;
using System.Xml.Linq;
using System.Linq;
using System.IO;

namespace OBVATO.Cat.Core.Outputs.JUnit
{
    public class JUnitOutput : FileOutput
    {
        public string FilePath { get; private set; }

        public override string DefaultExtension => ".xml";

        /// <summary>
        /// The path is resolved when the object is built, so Complete only has to open FilePath for
        /// writing.
        /// </summary>
        public JUnitOutput(IPathResolver pathResolver, string file, ILogger logger) : base(pathResolver, logger)
        {
            FilePath = ResolvePathAndCreateDirectory(file);
        }

        public override void Complete(TestExecutionSummary summary)
        {
            var root = new XElement("testsuites");
            
            // Distinct keeps the suites in order of first appearance, and all results with a null
            // suite form one group whose name attribute is written as "".
            var testSuiteNames = summary.Results.Select(r => r.TestSuite).Distinct();
            int numberOfTestSuites = 0;
            int numberOfTestCases = 0;
            int numberOfTests = 0;

            //Build the XML
            foreach(var testSuiteName in testSuiteNames)
            {
                ++numberOfTestSuites;
                // Where is lazy, so every Count, Min and Sum below scans summary.Results again.
                var testsInTestSuite = summary.Results.Where(r => r.TestSuite == testSuiteName);

                var testCaseNames = testsInTestSuite.Select(r => r.TestCase).Distinct();

                // For a suite with results Passed, Failed and Inconclusive, this gives tests=3,
                // failures=1, errors=0 and skipped=1, because Inconclusive is counted together
                // with Skipped.
                var testSuiteElement = new XElement("testsuite",
                        new XAttribute("name", testSuiteName ?? ""),
                        new XAttribute("timestamp", testsInTestSuite.Min(r => r.StartTime)?.ToString("s") ?? ""),
                        new XAttribute("hostname", Environment.MachineName),
                        new XAttribute("tests", testsInTestSuite.Count()),
                        new XAttribute("failures", testsInTestSuite.Count(r => r.TestResult == Expectations.TestResult.Failed)),
                        new XAttribute("errors", testsInTestSuite.Count(r => r.TestResult == Expectations.TestResult.Error)),
                        new XAttribute("skipped", testsInTestSuite.Count(r => r.TestResult == Expectations.TestResult.Skipped || r.TestResult == Expectations.TestResult.Inconclusive)),
                        new XAttribute("time", testsInTestSuite.Sum(r => r.Duration?.TotalSeconds)?.ToString(CultureInfo.InvariantCulture) ?? "")
                );


                foreach(var testCaseName in testCaseNames)
                {
                    ++numberOfTestCases;
                    var tests = testsInTestSuite.Where(r => r.TestCase == testCaseName);

                    // The case level deliberately uses the "testsuite" element name with the same
                    // attribute set, so each case appears as a sub-suite of its suite.
                    var testCaseElement = new XElement("testsuite",
                            new XAttribute("name", testCaseName ?? ""),
                            new XAttribute("timestamp", tests.Min(r => r.StartTime)?.ToString("s") ?? ""),
                            new XAttribute("hostname", Environment.MachineName),
                            new XAttribute("tests", tests.Count()),
                            new XAttribute("failures", tests.Count(r => r.TestResult == Expectations.TestResult.Failed)),
                            new XAttribute("errors", tests.Count(r => r.TestResult == Expectations.TestResult.Error)),
                            new XAttribute("skipped", tests.Count(r => r.TestResult == Expectations.TestResult.Skipped || r.TestResult == Expectations.TestResult.Inconclusive)),
                            new XAttribute("time", tests.Sum(r => r.Duration?.TotalSeconds)?.ToString(CultureInfo.InvariantCulture) ?? "")
                    );

                    foreach (var test in tests)
                    {
                        ++numberOfTests;

                        var testElement = new XElement("testcase",
                                new XAttribute("name", test.TestFullName ?? ""),
                                new XAttribute("classname", test.TestFullName ?? ""),
                                new XAttribute("time", (test.Duration?.TotalSeconds.ToString(CultureInfo.InvariantCulture) ?? ""))
                            );

                        // Exactly one outcome child is added: error, skipped or failure. Passed
                        // results get none.
                        if (test.TestResult == Expectations.TestResult.Error)
                        {
                            // This fallback text is used when ExceptionMessage is null, empty or
                            // only whitespace.
                            string message = "The test failed to execute.";

                            if (!String.IsNullOrWhiteSpace(test.ExceptionMessage))
                                message = test.ExceptionMessage;

                            testElement.Add(new XElement("error", message));
                        }
                        else if(test.TestResult == Expectations.TestResult.Skipped || test.TestResult == Expectations.TestResult.Inconclusive)
                        {
                            // When Message is null, the attribute is generated from the enum, for
                            // example "Test result is Inconclusive".
                            testElement.Add(new XElement("skipped", new XAttribute("message", test.Message ?? $"Test result is {test.TestResult}")));
                        }
                        else if(test.TestResult != Expectations.TestResult.Passed)
                        {
                            string message = "";

                            // For a result other than Failed, the message starts with "The test
                            // result is <value>." followed by a newline, and Message is appended
                            // after it if present.
                            if(test.TestResult != Expectations.TestResult.Failed)
                                message += $"The test result is {test.TestResult}." + Environment.NewLine;

                            if (!String.IsNullOrWhiteSpace(test.Message))
                                message += test.Message;

                            testElement.Add(new XElement("failure", message));
                        }

                        testCaseElement.Add(testElement);
                    }

                    testSuiteElement.Add(testCaseElement);
                }

                root.Add(testSuiteElement);
            }

            var xdoc = new XDocument(
                    new XDeclaration("1.0", "utf-8", null),
                    root
                );

            //When writing it to a file, NEVER include the BOM
            using (var writer = new StreamWriter(FilePath, false, Utf8WithoutByteOrderMark))
            {
                // The writer is created with append set to false, so any earlier report at
                // FilePath is replaced.
                xdoc.Save(writer);
            }
        }

        public override void CreateWorkers(int numberOfThreads, string projectName)
        {
            //Noop - file based outputs don't create workers.
        }

        public override void Initialize()
        {
            //Noop - not required for file based output.
        }
    }
}
