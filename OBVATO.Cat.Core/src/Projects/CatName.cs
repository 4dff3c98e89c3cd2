/*
 * Names the standard fields that a test or an execution carries. EnumMember attributes give the
 * serialized name of each field, with a Test_ prefix for test fields and an Execution_ prefix for
 * execution fields. Serializers that honour EnumMember, such as DataContractSerializer, write and
 * read these values instead of the member names.
 */
using System.Runtime.Serialization;

namespace OBVATO.Cat.Core.Projects
{
    public enum CatName
    {
        [EnumMember(Value = "Test_TestSuite")]
        TestSuite,

        [EnumMember(Value = "Test_TestOrder")]
        TestOrder,

        [EnumMember(Value = "Test_TestCase")]
        TestCase,

        [EnumMember(Value = "Test_TestName")]
        TestName,

        [EnumMember(Value = "Test_TestFullName")]
        TestFullName,

        [EnumMember(Value = "Test_TestDescription")]
        TestDescription,

        [EnumMember(Value = "Test_FirstDataSource")]
        FirstDataSource,

        [EnumMember(Value = "Test_FirstQuery")]
        FirstQuery,

        [EnumMember(Value = "Test_SecondDataSource")]
        SecondDataSource,

        [EnumMember(Value = "Test_SecondQuery")]
        SecondQuery,

        [EnumMember(Value = "Test_Expectation")]
        Expectation,

        [EnumMember(Value = "Test_Timeout")]
        Timeout,

        [EnumMember(Value = "Test_MaximumErrorsLogged")]
        MaximumErrorsLogged,

        [EnumMember(Value = "Test_MaximumSampleColumnLength")]
        MaximumSampleColumnLength,

        [EnumMember(Value = "Test_TestTags")]
        TestTags,

        /// <summary>
        /// Serializers that honour EnumMember map this singular member to the plural name
        /// Test_TestKeys.
        /// </summary>
        [EnumMember(Value = "Test_TestKeys")]
        TestKey,

        [EnumMember(Value = "Test_TestMetadata")]
        TestMetadata,

        [EnumMember(Value = "Test_LogNumberOfErrors")]
        LogNumberOfErrors,

        /// <summary>
        /// ExecutionGuid serializes as Execution_ExecutionID, not under its member name.
        /// </summary>
        [EnumMember(Value = "Execution_ExecutionID")]
        ExecutionGuid,

        [EnumMember(Value = "Execution_Project")]
        Project,

        [EnumMember(Value = "Execution_TestResult")]
        TestResult,

        [EnumMember(Value = "Execution_StartedOn")]
        StartedOn,

        [EnumMember(Value = "Execution_FinishedOn")]
        FinishedOn,

        [EnumMember(Value = "Execution_Message")]
        Message,

        [EnumMember(Value = "Execution_RawMessage")]
        RawMessage,

        [EnumMember(Value = "Execution_ThreadNumber")]
        ThreadNumber,

        [EnumMember(Value = "Execution_Exception")]
        Exception,

        [EnumMember(Value = "Execution_Threads")]
        Threads,

        /// <summary>
        /// Query, Provider, ConnectionString, File and Directory have no EnumMember attribute.
        /// Serializers that honour the attribute therefore fall back to the bare member name, with
        /// no prefix.
        /// </summary>
        Query,
        Provider,
        ConnectionString,
        File,
        Directory,

        [EnumMember(Value = "Execution_NumberOfErrors")]
        NumberOfErrors
    }
}
