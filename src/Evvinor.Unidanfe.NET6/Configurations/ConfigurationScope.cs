namespace Evvinor.Unidanfe.Configurations
{
    /// <summary>
    /// ConfigurationScope para realizar os testes de forma simples
    /// </summary>
    public class ConfigurationScope : System.IDisposable
    {
        /// <summary>
        /// Dispose only clears this reference and restores no other state.
        /// </summary>
        public UnidanfeConfiguration Current { get; private set; }

        public ConfigurationScope(UnidanfeConfiguration configuration)
        {
            Current = configuration;
        }

        public void Dispose()
        {
            Current = null;
        }
    }
}
