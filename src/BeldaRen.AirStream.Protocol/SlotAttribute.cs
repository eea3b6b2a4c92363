/*
 * Tags a method or property with an integer slot number, and derived members inherit the tag.
 */
using System;

namespace BeldaRen.AirStream.Protocol
{
    [AttributeUsage(AttributeTargets.Method|AttributeTargets.Property, Inherited=true)]
    public class SlotAttribute : Attribute
    {
        public int Slot { get; set; }
        
        public SlotAttribute(int slot)
        {
            this.Slot = slot;
        }
    }
}
