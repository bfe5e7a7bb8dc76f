/*
 * Holds a target and a channel array as plain public fields, with no logic.
 */
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.Compiler
{
    public class TargetChannelsCollection
    {
        public TargetType Target;
        public ChannelType[] Channels;
    }
}
