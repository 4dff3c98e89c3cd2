/*
 * Builds, once in the constructor, the failure text shown for a test. It holds the error, a blank
 * line, the description, and then the first and second data source and query.
 */
using OBVATO.Cat.Core.Projects;
using System.Text;

namespace OBVATO.Cat.Core.Expectations
{
    public class MessageFormatter
    {
        public string ErrorMessageFormatted { get; private set; }

        public MessageFormatter(TestDefinition testDefinition, string errorMessage)
        {
            var messageBuilder = new StringBuilder();

            messageBuilder.AppendLine(errorMessage);
            messageBuilder.AppendLine();
            // The description is always written, even when it is empty.
            messageBuilder.AppendLine($"Description: {testDefinition.Description}");

            // A source or query that is null, empty or only whitespace is left out completely,
            // label included.
            if(string.IsNullOrWhiteSpace(testDefinition.FirstDataSource) == false)
            {
                messageBuilder.AppendLine($"First Data Source: {testDefinition.FirstDataSource}");
            }

            if (string.IsNullOrWhiteSpace(testDefinition.FirstQuery) == false)
            {
                // Each query gets a blank line before and after it, so multi-line SQL stands apart
                // from the labels.
                messageBuilder.AppendLine($"First Query:");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine(testDefinition.FirstQuery);
                messageBuilder.AppendLine();
            }


            if (string.IsNullOrWhiteSpace(testDefinition.SecondDataSource) == false)
            {
                messageBuilder.AppendLine($"Second Data Source: {testDefinition.SecondDataSource}");
            }

            if (string.IsNullOrWhiteSpace(testDefinition.SecondQuery) == false)
            {
                messageBuilder.AppendLine($"Second Query:");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine(testDefinition.SecondQuery);
                messageBuilder.AppendLine();
            }

            ErrorMessageFormatted = messageBuilder.ToString();
        }
    }
}
