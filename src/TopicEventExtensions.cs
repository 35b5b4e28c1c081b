/*
 * Exposes a topic's InconsistentTopic event as an observable of topic and status pairs.
 */
using Rti.Dds.Core.Status;
using Rti.Dds.Topics;

namespace ElviLor.Enc.Net
{
    public static class TopicEventExtensions
    {
        /// <summary>
        /// DDS Topic에 대한 InconsistentTopic 이벤트를 Observable로 등록합니다.
        /// </summary>
        public static IObservable<(IAnyTopic Topic, InconsistentTopicStatus status)> InconsistentTopic(this IAnyTopic topic)
        {
            // Gives CreateEventObservable an adapter to the event's delegate type, plus the add
            // and remove actions for the event.
            return topic.CreateEventObservable<IAnyTopic, InconsistentTopicStatus, InconsistentTopicEventHandler>(
               handler => (t, s) => handler(t, s),
               (t, h) => t.InconsistentTopic += h,
               (t, h) => t.InconsistentTopic -= h);
        }
    }
}
