namespace ElviLor.Enc.Net
{
    /// <summary>
    /// Non-generic interface for DataWriter to support dynamic type matching.
    /// Provides runtime-typed message writing for heterogeneous DataWriter collections.
    /// </summary>
    public interface IDataWriter
    {
        /// <summary>
        /// Underlying untyped writer from the middleware, used by every write and flush in this
        /// interface.
        /// </summary>
        Rti.Dds.Publication.AnyDataWriter Writer { get; }

        /// <summary>
        /// Registers an instance with initial timestamp.
        /// </summary>
        /// <param name="message">The message instance to register.</param>
        /// <param name="sample">An output parameter for <see cref="ISampleData"/>.</param>
        /// <returns>The current <see cref="IDataWriter"/>.</returns>
        IDataWriter RegisterInstance(object message, out ISampleData sample);

        /// <summary>
        /// Writes a data sample using <see cref="IDataWriter.Writer"/>. 
        /// This method gets lost if there are no matched subscriptions yet.
        /// </summary>
        /// <param name="message">The message instance to write.</param>
        /// <returns>The current <see cref="IDataWriter"/>.</returns>
        IDataWriter Write(object message);

        /// <summary>
        /// Writes a data sample using <see cref="IDataWriter.Writer"/>. 
        /// This method gets lost if there are no matched subscriptions yet.
        /// </summary>
        /// <param name="data">The provided <see cref="ISampleData"/> to write.</param>
        /// <returns>The current <see cref="IDataWriter"/>.</returns>
        IDataWriter Write(ISampleData data);

        /// <summary>
        /// Flushes the send queue.
        /// </summary>
        /// <returns>The current <see cref="IDataWriter"/>.</returns>
        IDataWriter Flush();

        /// <summary>
        /// Writes a message and flushes the send queue.
        /// </summary>
        /// <param name="message">The message instance to write with a flush.</param>
        /// <returns>The current <see cref="IDataWriter"/>.</returns>
        IDataWriter WriteAndFlush(object message);

        /// <summary>
        /// Indicates that a DataWriter set up with PublishMode.Asynchronous is required to avoid Flow Controller-induced delay and send its pending samples.
        /// This operation suspends the calling thread until the Flow Controller used by this DataWriter allows all pending samples associated with the DataWriter to be sent, or until 'duration' of time has elapsed.
        /// </summary>
        /// <param name="duration">The maximum amount of time that could be suspended. If the associated Flow Controller allows the DataWriter to send all the pending samples before 'duration' elapse, the DataWriter will not be suspended for the complete 'duration' time.</param>
        void WaitForAsynchronousPublishing(TimeSpan duration);
    }

    /// <summary>
    /// Generic interface for DataWriter providing strongly-typed operations.
    /// </summary>
    /// <typeparam name="T">The type of data to write. Must be non-nullable and implement IEquatable.</typeparam>
    public interface IDataWriter<T> : IDataWriter
                                    where T : class, IEquatable<T>
    {
        /// <summary>
        /// Registers an instance with initial timestamp.
        /// </summary>
        /// <param name="message">The message instance to register.</param>
        /// <param name="sample">An output parameter for <see cref="ISampleData"/>.</param>
        /// <returns>The current <see cref="IDataWriter"/>.</returns>
        new IDataWriter<T> RegisterInstance(T message, out ISampleData<T> sample);

        /// <summary>
        /// Writes a data sample using <see cref="IDataWriter.Writer"/>. 
        /// This method gets lost if there are no matched subscriptions yet.
        /// </summary>
        /// <param name="message">The message instance to write.</param>
        /// <returns>The current <see cref="IDataWriter"/>.</returns>
        new IDataWriter<T> Write(T message);

        /// <summary>
        /// Writes a data sample using <see cref="IDataWriter.Writer"/>. 
        /// This method gets lost if there are no matched subscriptions yet.
        /// </summary>
        /// <param name="data">The provided <see cref="ISampleData"/> to write.</param>
        /// <returns>The current <see cref="IDataWriter"/>.</returns>
        new IDataWriter<T> Write(ISampleData<T> data);

    }
}
