/*
 * Pairs a service object context with the response channel number for a dispatched message. Both
 * values are fixed at construction.
 */
namespace BeldaRen.AirStream.Protocol
{
    public class MessageDispatchContinuationState
    {
        public IServiceObjectContext ServiceObjectContext { get; private set; }
        public int ResponseChannel { get; private set; }

        public MessageDispatchContinuationState(IServiceObjectContext serviceObjectContext, int responseChannel)
        {
            this.ServiceObjectContext = serviceObjectContext;
            this.ResponseChannel = responseChannel;
        }
    }
}
