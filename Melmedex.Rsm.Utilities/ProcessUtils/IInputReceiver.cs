namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    public interface IInputReceiver
    {
        /// <summary>
        /// Writes the passed in string as a line - attaches LF to the input.
        /// </summary>
        /// <param name="line">Input to the process</param>
        void SendLine(string line);

        /// <summary>
        /// Sends the characters as given, with no line feed added.
        /// </summary>
        void Send(char[] buffer);
    }
}
