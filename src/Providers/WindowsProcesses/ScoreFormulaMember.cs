using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.WindowsProcesses
{
    /// <summary>
    /// Calculates Score according to one member of formula: Multiplier * Normalized
    /// </summary>
    class ScoreFormulaMember
    {
        /// <summary>Gets or sets the multiplier.</summary>
        /// <value>The multiplier.</value>
        public double Multiplier { get; set; }

        /// <summary>Gets or sets the normalized property.</summary>
        /// <value>The normalized property.</value>
        public PropertyInfo NormalizedProperty { get; set; }

        /// <summary>Gets or sets the rank property.</summary>
        /// <value>The rank property.</value>
        public PropertyInfo RankProperty { get; set; }

        /// <summary>
        /// Calculates the score per the formula and the normalized value of this particular object.
        /// </summary>
        /// <typeparam name="T">Not used, but needed for reflection value</typeparam>
        /// <param name="process">WindowsProsessDataClass on which to evalute this score member</param>
        /// <returns>Weighted score value of this member</returns>
        public double Calculate<T>(T process)
        {
            // NormalizedProperty.GetValue(process) returns an object of type double
            double normalizedValue = (double)NormalizedProperty.GetValue(process);
            // The unboxing cast throws if the property is not exactly double. A NaN normalized
            // value counts as 0, so it adds nothing instead of turning the whole score into NaN.
            // Example: multiplier 0.5 and normalized 0.8 give 0.4.
            return Multiplier * (double.IsNaN(normalizedValue) ? 0 : normalizedValue);
        }
    }
}
