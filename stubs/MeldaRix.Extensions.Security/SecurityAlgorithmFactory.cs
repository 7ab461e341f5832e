// Stands in for the maker's MeldaRix.Extensions.Security library (not served): the common base of its
// algorithm factories, which hand out FIPS-approved implementations when FipsOnly is set.
namespace MeldaRix.Extensions.Security
{
    public abstract class SecurityAlgorithmFactory
    {
        protected SecurityAlgorithmFactory(bool fipsOnly)
        {
            FipsOnly = fipsOnly;
        }

        /// <summary>
        /// When true, only FIPS 140 validated implementations are handed out.
        /// </summary>
        public bool FipsOnly { get; }
    }
}
