/*
 * Settings that every expectation kind shares: a cap on sample column length and a timeout in
 * seconds.
 */
using OBVATO.Cat.Core.Expectations.SetIsEmpty;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;


namespace OBVATO.Cat.Core.Expectations
{
    public abstract class ExpectationSettings
    {       
        public short MaximumSampleColumnLength { get; set; }

        public int TimeoutInSeconds { get; set; }

    }
}
