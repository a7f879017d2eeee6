namespace Saturn.Messages
{
    /// <summary>
    /// Carries a job's result payload; Name is the payload's type name and ID the job's.
    /// </summary>
    public class ResponseMessage<T> : IMessage
    {
        public string Name { get; set; }
        public int ID { get; set; }
        /// <summary>
        /// Set when the job has ended, on success and on failure alike; the outcome is in Payload.
        /// </summary>
        public bool Completed { get; set; }
        public T Payload { get; set; }

        public ResponseMessage(T payload, bool completed, int id)
        {
            Name = typeof(T).Name;
            Payload = payload;
            Completed = completed;
            ID = id;
        }
    }
}
