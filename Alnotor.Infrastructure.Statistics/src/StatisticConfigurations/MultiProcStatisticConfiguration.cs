/*
 * Extends the plain configuration with a settable list of additional processors.
 * EventProcessorFactory's multi-processor constructor initialises them, and the factory starts,
 * stops and sends events to them along with the others.
 */
using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Processor;

namespace Alnotor.Infrastructure.Statistics.StatisticConfigurations
{
    public class MultiProcStatisticConfiguration : PocoStatisticConfiguration, IMultiProcessorsStatisticConfiguration
    {
        public MultiProcStatisticConfiguration(TargetStatisticType type) : base(type)
        {}

        public IEnumerable<IEventProcessor> AdditionalProcessors { get; set; }
    }
}
