/*
 * An exception type for peer errors that can carry an IFaultDescription chain. Its ToString
 * appends every fault in that chain, each with its properties, after the standard exception text.
 */
using System;
using System.Runtime.Serialization;

namespace BeldaRen.AirStream.Protocol
{
    [Serializable]
    public class AirStreamPeerException : Exception
    {
        public IFaultDescription FaultDescription { get; private set; }

        public AirStreamPeerException()
            : base()
        {
        }

        public AirStreamPeerException(string message)
            : base(message)
        {
        }

        public AirStreamPeerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The message comes from fault.Message, so fault must not be null here.
        /// </summary>
        public AirStreamPeerException(IFaultDescription fault)
            : base(fault.Message)
        {
            this.FaultDescription = fault;
        }

        protected AirStreamPeerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Walks FaultDescription, then its InnerFault, and so on until null. For each fault it
        /// writes the type, message and stack trace, then one "name = value" line per property when
        /// Properties is not null.
        /// </summary>
        public override string ToString()
        {
            var s = new System.Text.StringBuilder();

            s.Append(base.ToString());

            for (var curFault = this.FaultDescription;
                curFault != null;
                curFault = curFault.InnerFault)
            {
                s.AppendFormat("Fault information: {0}: {1}\r\n{2}\r\n\r\n", curFault.OriginalExceptionType, curFault.Message, curFault.StackTrace);

                if (curFault.Properties != null)
                {
                    foreach (var p in curFault.Properties)
                    {
                        s.AppendFormat("{0} = {1}\r\n", p.Name, p.Value);
                    }
                }
            }

            return s.ToString();
        }
    }
}
