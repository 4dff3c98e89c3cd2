/*
 * Parses one settings row into an expectation's settings. Subclasses build the concrete object in
 * ParseProtected, and Parse then adds the shared sample-column-length limit.
 */
using OBVATO.Cat.Core.Expectations.SetIsEmpty;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;
using System;
using System.Collections.Generic;


namespace OBVATO.Cat.Core.Expectations
{
    public abstract class ExpectationSettingsParser
    {
        public Row Settings { get; set; }

        public IEnumerable<DataSourceDefinition> DataSources { get; set; }

        protected ExpectationSettingsParser(Row settings, IEnumerable<DataSourceDefinition> dataSources)
        {
            Settings = settings;
            DataSources = dataSources;
        }

        /// <summary>
        /// ParseProtected runs first, so its errors surface before the length check below.
        /// </summary>
        public ExpectationSettings Parse()
        {
            var settings = ParseProtected();

            int? maximumSampleColumnLength = this.Settings.GetOptionalValue<int?>(CatSynonym.MaximumSampleColumnLength, 25, true);

            // A null value compares false on both sides and so passes here. For example, 5 throws,
            // while 300 is accepted.
            if (maximumSampleColumnLength < 10 || maximumSampleColumnLength > short.MaxValue)
            {                
                throw new Exception($"Maximum sample column length must be integer value between 10 and {short.MaxValue}. You provided: {maximumSampleColumnLength}");
            }

            // If the value is null, the fallback of 25 applies. A value that passed the check
            // always fits in a short.
            settings.MaximumSampleColumnLength = (short?)maximumSampleColumnLength ?? 25;

            return settings;
        }

        protected abstract ExpectationSettings ParseProtected();
    }
}
