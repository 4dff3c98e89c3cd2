using System.Text;
using OBVATO.Cat.Core.Instance.LicenseKeys;
using YamlDotNet.Serialization;

namespace OBVATO.Cat.Core.Instance {

    /// <summary>
    /// Reads and writes the CAT configuration (a YAML file in the config directory) and resolves the license key.
    /// </summary>
    public class CatInstanceManager : ICatInstanceManager {
        #region Members

        private LicenseKeys.ILicenseKeyParser licenseKeyParser;
        private IDefaultsProvider defaultsProvider;
        private ILicenseKeyVariableProvider licenseKeyVariableProvider;
        private ResolvedLicenseKey? resolvedLicenseKey;
        private string? configDirectory;
        private string? configFilePath;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="licenseKeyParser">Takes a license key string and parses it into a <see cref="ResolvedLicenseKey"/> object.</param>
        /// <param name="defaultsProvider">Yields a number of constants and file locations.</param>
        /// <param name="licenseKeyVariableProvider">Knows what environment variables might bear control over the CAT license key.</param>
        public CatInstanceManager(LicenseKeys.ILicenseKeyParser licenseKeyParser, IDefaultsProvider defaultsProvider, ILicenseKeyVariableProvider licenseKeyVariableProvider) {
            this.licenseKeyParser = licenseKeyParser;
            this.defaultsProvider = defaultsProvider;
            this.licenseKeyVariableProvider = licenseKeyVariableProvider;
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Gets the currently resolved CAT config data.
        /// </summary>
        public CatInstanceConfig? Config { get; private set; }

        /// <summary>
        /// Gets the currently resolved and evaluated CAT license key.
        /// </summary>
        public ResolvedLicenseKey ResolvedLicenseKey {
            // Stays null until Init has run, so reading the key before Init throws instead of
            // handing back an unlicensed key.
            get => resolvedLicenseKey ?? throw new Exception("Failed to evaluate the license key.");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the config data and resolves the license key.
        /// </summary>
        public void Init() {
            //// Create the CAT config directory, if missing.
            configDirectory = defaultsProvider.CatConfigDirectory;
            // CreateDirectory would also succeed on an existing directory; the check only skips
            // the call.
            if (!Directory.Exists(configDirectory)) {
                Directory.CreateDirectory(configDirectory);
            }

            // The file name is fixed, so every instance using the same config directory shares one
            // settings file.
            configFilePath = Path.Combine(configDirectory, ".catconfig");

            //// Read the CAT config file.
            GetConfig();

            //// Resolve the license key.
            EvaluateLicenseKey();
        }

        /// <summary>
        /// Gets the CAT config from the config file.
        /// </summary>
        private void GetConfig() {
            if (configFilePath == null || configDirectory == null) {
                throw new Exception("Configuration file path or directory is not set.");
            }

            // On first run the defaults are written straight away, so the file exists for later
            // edits and SaveConfig.
            if (!File.Exists(configFilePath)) {
                //// Create a new configuration file, if not exists.
                Config = new CatInstanceConfig();

                //// Serialize the configuration to YAML
                var serializer = new Serializer();
                var stringBuilder = new StringBuilder();

                using (var writer = new StringWriter(stringBuilder)) {
                    serializer.Serialize(writer, Config, typeof(CatInstanceConfig));

                    // The file is written inside the using block, after Serialize has filled the
                    // builder; moving it before Serialize would write an empty file.
                    File.WriteAllText(configFilePath, stringBuilder.ToString(), Encoding.UTF8);
                }
            }
            else {
                //// Deserialize the YAML content to the configuration object.
                var deserializer = new Deserializer();
                var json = File.ReadAllText(configFilePath, Encoding.UTF8);
                // Deserialize yields null for an empty file, which EvaluateLicenseKey then rejects
                // as config not yet read.
                this.Config = deserializer.Deserialize<CatInstanceConfig>(json);
            }
        }

        /// <summary>
        /// Evaluates the CAT license key according to an environment variable or the CAT config data.
        /// </summary>
        private void EvaluateLicenseKey() {
            //// Read the license key.
            if (Config == null) {
                throw new Exception("CAT configuration was not yet read.");
            }

            //// Try an environment variable first.
            var environmentKey = licenseKeyVariableProvider.GetValue();

            // A blank or whitespace-only variable counts as unset, so it cannot hide the stored
            // key.
            if (!string.IsNullOrWhiteSpace(environmentKey)) {
                // The environment key always wins over the stored key and is trimmed first,
                // whereas the stored key is parsed as it stands.
                resolvedLicenseKey = licenseKeyParser.ParseKey(environmentKey.Trim()) with { Source = LicenseKeySource.EnvironmentVariable };
                return;
            }

            //// Use the stored license key from catconfig, or remain unlicensed (trial mode).
            resolvedLicenseKey = string.IsNullOrWhiteSpace(Config.LicenseKey)
                ? ResolvedLicenseKey.GetEmptyKey()
                : licenseKeyParser.ParseKey(Config.LicenseKey) with { Source = LicenseKeySource.Stored };
        }

        /// <summary>
        /// Save the config back to the CAT config file.
        /// </summary>
        private void SaveConfig() {
            // Guards against a call before Init has set both paths.
            if (configFilePath == null || configDirectory == null) {
                throw new Exception("Configuration file path or directory is not set.");
            }

            if (Config == null) {
                throw new Exception("CAT config file is not set.");
            }

            //// Serialize the configuration to YAML
            var serializer = new Serializer();
            var stringBuilder = new StringBuilder();
            // The whole file is overwritten each time, so a change made on disk since the last
            // read is lost.
            using (var writer = new StringWriter(stringBuilder)) {
                serializer.Serialize(writer, Config, typeof(CatInstanceConfig));

                var yaml = stringBuilder.ToString();
                File.WriteAllText(configFilePath, yaml, Encoding.UTF8);
            }
        }

        /// <summary>
        /// If the config file has been changed externally, it can be reloaded.
        /// </summary>
        public void Reload() {
            // The file is read before the key is evaluated because the stored-key fallback reads
            // Config.
            GetConfig();
            EvaluateLicenseKey();
        }

        /// <summary>
        /// Set a new license key.
        /// </summary>
        /// <param name="licenseKey">License key string.</param>
        /// <returns><para>Returns the previously set license key.</para></returns>
        /// <exception cref="Exception">Thrown when the CAT config file cannot be read or written.</exception>
        public string SetLicenseKey(string licenseKey) {
            // The file is re-read first so that a key set here does not overwrite other settings
            // changed on disk since Init.
            GetConfig();
            if (Config == null) {
                throw new Exception("Failed to read the CAT config file.");
            }

            // Captured before the assignment, so the caller gets the old key, which may be empty.
            string existingKey = Config.LicenseKey;
            Config.LicenseKey = licenseKey;

            SaveConfig();

            // With an environment variable set, the resolved key stays the environment one even
            // though the new key was saved.
            EvaluateLicenseKey();

            return existingKey;
        }

        #endregion Methods

    }
}
