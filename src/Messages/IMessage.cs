namespace Saturn.Messages
{
    public interface IMessage
    {
        string Name { get; set; }
        /// <summary>
        /// Ties the message to its job's ID.
        /// </summary>
        int ID { get; set; } // To match vars on to.
    }
}
