/*
 * Builds and owns the set of event processors for one configuration, and routes each event among
 * them. The constructor always creates and initialises an immediate processor. It also takes the
 * configured default processor when one is present and, for a multi-processor configuration, the
 * additional ones. SendEventToProcessor first feeds every enabled additional processor, then
 * returns the result of either the immediate or the default processor. StartAll and StopAll switch
 * all of them together.
 */
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.StatisticConfigurations;
using System.Collections.Generic;


namespace Alnotor.Infrastructure.Statistics.Processor
{
    public class EventProcessorFactory
    {
        public EventProcessorFactory(IStatisticConfiguration configuration)
        {
            this.Immediately = new ImmediatelyEventProcessor();
            this.Immediately.Init(configuration);
            if (configuration?.EventProcessor != null)
            {
                this.Default = configuration.EventProcessor;
                this.Default.Init(configuration);
            }
        }

        /// <summary>
        /// Runs the single-configuration constructor first, so Immediately and Default are already
        /// set up before the additional processors are initialised with the same configuration.
        /// </summary>
        public EventProcessorFactory(IMultiProcessorsStatisticConfiguration configuration) : this((IStatisticConfiguration)configuration)
        {
            if (configuration == null) return;
            if (configuration.AdditionalProcessors != null)
            {
                AdditionalProcessors = configuration.AdditionalProcessors;
                foreach (var processor in AdditionalProcessors)
                    processor.Init(configuration);
            }
        }

        public ImmediatelyEventProcessor Immediately { get; }
        public IEventProcessor Default { get; }
        public IEnumerable<IEventProcessor> AdditionalProcessors { get; }


        //send event in processor
        public bool SendEventToProcessor(IEvent evnt)
        {
            if (evnt == null)
                return false;
            // An event flagged for the Yandex processor only reaches processors of type
            // YandexMetricaEventProcessor, and never the immediate one.
            bool isYandexOnlyEvent = false;
            if (evnt is YandexMetricaEvent ymEvent && ymEvent.ForYandexProcessorOnly)
            {
                isYandexOnlyEvent = true;
            }

            if (AdditionalProcessors != null)
            {
                foreach (var processor in AdditionalProcessors)
                {
                    if (processor != null && processor.Enabled &&
                            (!isYandexOnlyEvent || processor is YandexMetricaEventProcessor))
                        processor.ProcessEvent(evnt);
                }
            }

            // Important events go straight to storage through Immediately and do not also reach
            // Default. The additional processors have already received the event regardless, and
            // their results never affect the return value.
            if (evnt.Important && Immediately.Enabled && !isYandexOnlyEvent)
                return Immediately.ProcessEvent(evnt);
            if (Default != null && Default.Enabled && (!isYandexOnlyEvent || Default is YandexMetricaEventProcessor))
                return Default.ProcessEvent(evnt);

            return false;
        }

        public void StopAll()
        {
            Immediately.Stop();
            Default?.Stop();
            if (AdditionalProcessors != null){
                foreach (var processor in AdditionalProcessors) processor.Stop();
            }
        }

        public void StartAll()
        {
            Immediately.Start();
            Default?.Start();
            if (AdditionalProcessors != null)
            {
                foreach (var processor in AdditionalProcessors) processor.Start();
            }
        }
    }
}
