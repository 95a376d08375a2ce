/*
 * Shared Logstash text pieces: a delete-pipeline entry and the opening and closing markers of the
 * input, filter and output sections.
 */
using System;

namespace bnNETElasticSearchManagementService.Config.Logstash
{
    internal static class PipelineConf
    {
        /// <summary>
        /// Placeholder 0 is the root directory and 1 the group name, which is used both in the
        /// pipeline id and in its folder path.
        /// </summary>
        internal const string NightlyDeletePipeline = @"
- pipeline.id: {1}_delete
  pipeline.batch.size: 1000
  pipeline.batch.delay: 10
  pipeline.ecs_compatibility: disabled
  path.config: ""{0}\\\\pipelines\\\\{1}\\\\delete\\\\*.conf""
";

        /// <summary>
        /// These strings hold doubled braces, so they become single braces only when the assembled
        /// text is passed through string.Format.
        /// </summary>
        internal static readonly string InputStart = "input {{"+ Environment.NewLine;
        internal static readonly string InputEnd = Environment.NewLine + "}}";
        internal static readonly string FilterStart = "filter {{" + Environment.NewLine;
        internal static readonly string FilterEnd = Environment.NewLine + "}}";
        internal static readonly string OutputStart = "output {{" + Environment.NewLine;

        internal static readonly string OutputEnd = Environment.NewLine + "}}";

    }
}
