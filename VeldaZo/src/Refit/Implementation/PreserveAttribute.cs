namespace SolsatoRefitInternalGenerated
{
    /// <summary>
    /// Marks generated code for linkers that keep what carries it.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.All)]
    sealed class PreserveAttribute : System.Attribute
    {
    }
}
