/*
 * Defines one class per service setting. Each is a NameableConfigSettingString that names itself
 * after its class, sets whether it is obligatory and then runs HandleMyConfiguration from its
 * constructor, so a setting's Value is settled as soon as the object exists. Each override calls
 * the base handling first and only then applies its own default or normalisation, which therefore
 * acts on whatever Value the base left. ElasticSearchSettings gathers all fifteen settings into
 * one aggregate that only its constructor fills.
 */
using bnNETElasticSearchManagementService.Config;
using bnNETElasticSearchManagementService.Helper;
using Alvedor.bnNETServiceBasics.Logging.Contracts;
using Alvedor.bnNETServiceBasics.Settings;

namespace bnNETElasticSearchManagementService.Model.ElasticSearchSettings
{
    /// <summary>
    /// Optional setting whose override only defers to the base; sealing the override keeps the
    /// virtual call made in the constructor from reaching any further subclass.
    /// </summary>
    internal class AdditionalSettings : NameableConfigSettingString
    {
        public AdditionalSettings(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(AdditionalSettings));
            // IsObligatory is assigned before HandleMyConfiguration is called, so the flag is
            // already in place when the handling runs; every setting class here keeps this order.
            IsObligatory = false;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();
        }
    }

    /// <summary>
    /// The four scheduler settings are optional and add nothing to the base handling, so their
    /// values stay exactly as the base produced them.
    /// </summary>
    internal class SchedulerArtikel : NameableConfigSettingString
    {
        public SchedulerArtikel(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(SchedulerArtikel));
            IsObligatory = false;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();
        }
    }

    internal class SchedulerArchiv : NameableConfigSettingString
    {
        public SchedulerArchiv(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(SchedulerArchiv));
            IsObligatory = false;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();
        }
    }
    
    internal class SchedulerAdressen : NameableConfigSettingString
    {
        public SchedulerAdressen(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(SchedulerAdressen));
            IsObligatory = false;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();
        }
    }
    
    internal class SchedulerAktivitaeten : NameableConfigSettingString
    {
        public SchedulerAktivitaeten(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(SchedulerAktivitaeten));
            IsObligatory = false;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();
        }
    }

    /// <summary>
    /// Optional, but after handling it always holds a string that int.TryParse accepts.
    /// </summary>
    internal class CheckIntervallInMinutes : NameableConfigSettingString
    {
        public CheckIntervallInMinutes(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(CheckIntervallInMinutes));
            IsObligatory = false;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();

            // Blank or non-integer values fall back to
            // ElasticConfig.DefaultCheckIntervalInMinutes: "15" is kept, while "abc" or "1.5" is
            // replaced. Only parseability is checked, so "0", "-5" and " 15 " with its surrounding
            // spaces are all kept as they are.
            if (string.IsNullOrWhiteSpace(Value) || !int.TryParse(Value, out _))
                Value = ElasticConfig.DefaultCheckIntervalInMinutes;
        }
    }
    
    internal class LogstashProcessorCores : NameableConfigSettingString
    {
        public LogstashProcessorCores(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(LogstashProcessorCores));
            IsObligatory = false;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();

            // A blank value becomes the literal "All"; any other string, even a non-numeric one,
            // is kept unchanged.
            if (string.IsNullOrWhiteSpace(Value))
                Value = "All";
        }
    }
    
    /// <summary>
    /// Optional; unlike the optional settings with defaults, a blank value is not given a default
    /// but is emptied.
    /// </summary>
    internal class ElasticSearchProcessorUsage : NameableConfigSettingString
    {
        public ElasticSearchProcessorUsage(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(ElasticSearchProcessorUsage));
            IsObligatory = false;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();

            // Null and whitespace-only values become string.Empty, so later readers get an empty
            // string rather than null or spaces.
            if (string.IsNullOrWhiteSpace(Value))
                Value = string.Empty;
        }
    }
    
    internal class KibanaPort : NameableConfigSettingString
    {
        public KibanaPort(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(KibanaPort));
            IsObligatory = false;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();

            // A blank port falls back to ElasticConfig.KibanaPort; a value that is not blank is
            // kept without any check that it is numeric.
            if (string.IsNullOrWhiteSpace(Value))
                Value = ElasticConfig.KibanaPort;
        }
    }

    /// <summary>
    /// Obligatory, with no default or normalisation of its own, so an unset value is handled only
    /// by the base; LogstashRam is built the same way.
    /// </summary>
    internal class ElasticSearchRam : NameableConfigSettingString
    {
        public ElasticSearchRam(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(ElasticSearchRam));
            IsObligatory = true;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();
        }
    }

    internal class LogstashRam : NameableConfigSettingString
    {
        public LogstashRam(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(LogstashRam));
            IsObligatory = true;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();
        }
    }

    internal class ElasticSearchPort : NameableConfigSettingString
    {
        public ElasticSearchPort(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(ElasticSearchPort));
            IsObligatory = true;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();
            
            // Although this setting is marked obligatory, a blank port is still replaced by
            // ElasticConfig.ElasticPort after the base handling.
            if (string.IsNullOrWhiteSpace(Value))
                Value = ElasticConfig.ElasticPort;
        }
    }
    
    /// <summary>
    /// Obligatory and, unlike the Elasticsearch and Kibana ports, given no fallback default here.
    /// </summary>
    internal class TriggerListenerPort : NameableConfigSettingString
    {
        public TriggerListenerPort(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(TriggerListenerPort));
            IsObligatory = true;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();
        }
    }

    internal class ElasticSearchIndexPath : NameableConfigSettingString
    {
        public ElasticSearchIndexPath(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(ElasticSearchIndexPath));
            IsObligatory = true;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();

            // The value the base handling produced is passed through TrimBackslash;
            // LogstashQueuePath applies the same step to its path.
            Value = Value.TrimBackslash();
        }
    }

    /// <summary>
    /// Holds the setting objects themselves rather than plain strings; each property has a private
    /// setter and is assigned once, in the constructor.
    /// </summary>
    internal class ElasticSearchSettings
    {
        public ElasticSearchIndexPath ElasticSearchIndexPath { get; private set; }
        public LogstashQueuePath LogstashQueuePath { get; private set; }
        public CheckIntervallInMinutes CheckIntervalInMinutes { get; private set; }
        public ElasticSearchPort ElasticSearchPort { get; private set; }
        public KibanaPort KibanaPort { get; private set; }
        public TriggerListenerPort TriggerListenerPort { get; private set; }
        public ElasticSearchRam ElasticSearchRam { get; private set; }
        public LogstashRam LogstashRam { get; private set; }
        public LogstashProcessorCores LogstashProcessorCores { get; private set; }
        public ElasticSearchProcessorUsage ElasticSearchProcessorUsage { get; private set; }
        public SchedulerAktivitaeten SchedulerAktivitaeten { get; private set; }
        public SchedulerAdressen SchedulerAdressen { get; private set;}
        public SchedulerArchiv SchedulerArchiv { get; private set; }
        public SchedulerArtikel SchedulerArtikel { get; private set; }
        public AdditionalSettings AdditionalSettings { get; private set; }

        /// <summary>
        /// Each parameter has its own type, so a container can resolve them by type and a misplaced
        /// positional argument fails to compile. The scheduler parameters come in a different order
        /// from the properties.
        /// </summary>
        public ElasticSearchSettings(ElasticSearchIndexPath elasticSearchIndexPath,
            LogstashQueuePath logstashQueuePath,
            CheckIntervallInMinutes checkIntervalInMinutes,
            ElasticSearchPort elasticSearchPort,
            KibanaPort kibanaPort,
            TriggerListenerPort triggerListenerPort,
            ElasticSearchRam elasticsearchRam,
            LogstashRam logstashRam,
            LogstashProcessorCores logstashProcessorCores,
            ElasticSearchProcessorUsage elasticSearchProcessorUsage,
            SchedulerAktivitaeten schedulerAktivitaeten,
            SchedulerArchiv schedulerArchiv,
            SchedulerArtikel schedulerArtikel,
            SchedulerAdressen schedulerAdressen,
            AdditionalSettings additionalSettings)
        {
            this.ElasticSearchIndexPath = elasticSearchIndexPath;
            this.LogstashQueuePath = logstashQueuePath;
            CheckIntervalInMinutes = checkIntervalInMinutes;
            this.ElasticSearchPort = elasticSearchPort;
            this.KibanaPort = kibanaPort;
            this.TriggerListenerPort = triggerListenerPort;
            this.ElasticSearchRam = elasticsearchRam;
            this.LogstashRam = logstashRam;
            this.LogstashProcessorCores = logstashProcessorCores;
            this.ElasticSearchProcessorUsage = elasticSearchProcessorUsage;
            this.SchedulerAktivitaeten = schedulerAktivitaeten;
            this.SchedulerArchiv = schedulerArchiv;
            this.SchedulerArtikel = schedulerArtikel;
            SchedulerAdressen = schedulerAdressen;
            this.AdditionalSettings = additionalSettings;
        }
    }
    
    internal class LogstashQueuePath : NameableConfigSettingString
    {
        public LogstashQueuePath(IServiceBasicsLogger logger) : base(logger)
        {
            SetName(nameof(LogstashQueuePath));
            IsObligatory = true;
            HandleMyConfiguration();
        }

        public sealed override void HandleMyConfiguration()
        {
            base.HandleMyConfiguration();

            // Same treatment as ElasticSearchIndexPath: TrimBackslash runs on the value the base
            // handling left.
            Value = Value.TrimBackslash();
        }
    }
}
