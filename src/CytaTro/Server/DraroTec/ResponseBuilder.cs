/*
 * A mutable holder that a module writes its state and process message into while it handles a
 * request; the getters read them back afterwards.
 */
namespace CytaTro.Server.DraroTec
{
    public class ResponseBuilder
    {
        private DraroTecTaskStates _state;
        private string _processMessage = string.Empty;

        /// <summary>
        /// Returns both fields to their defaults, Encoded_MgrNone and empty, so a reused builder
        /// carries nothing over.
        /// </summary>
        public void ResetBuilder(string moduleId)
        {
            _state = DraroTecTaskStates.Encoded_MgrNone;
            _processMessage = string.Empty;
        }

        public void SetState(DraroTecTaskStates state)
        {
            _state = state;
        }

        public void SetProcessMessage(string processMessage)
        {
            _processMessage = processMessage;
        }

        public DraroTecTaskStates GetState()
        {
            return _state;
        }

        public string GetProcessMessage()
        {
            return _processMessage;
        }
    }
}
