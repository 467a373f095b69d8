/*
 * Holds one module's answer inside a response: its ID, task state, flags and message texts.
 * SetProcessTextMessage sets the long and short message together.
 */
namespace CytaTro.Server.DraroTec
{
    public class DraroTecSingleResponse
    {
        public DraroTecSingleResponse()
        {
        }

        public DraroTecSingleResponse(string moduleId)
        {
            ModuleId = moduleId;
        }

        /// <summary>
        /// Nullable because the parameterless constructor leaves it unset.
        /// </summary>
        public string? ModuleId { get; set; }

        public DraroTecTaskStates State { get; set; }

        public ResponseStates StateFlags { get; set; }

        public string ProcessTextMessage { get; set; } = string.Empty;

        public string ShortProcessTextMessage { get; set; } = string.Empty;

        public string InvalidArgumentErrorProcessTextMessage { get; set; } = string.Empty;

        public void SetProcessTextMessage(string processTextMessage, string shortProcessTextMessage)
        {
            ProcessTextMessage = processTextMessage;
            ShortProcessTextMessage = shortProcessTextMessage;
        }
    }
}
