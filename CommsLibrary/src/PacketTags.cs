namespace CommsLibrary
{
    /// <summary>
    /// Tag byte of an Ethernet packet. Command packets are sent with the tag left at 0, so a
    /// SystemInfo packet, which carries the spot position, has a tag of its own.
    /// </summary>
    public enum PacketTags : byte
    {
        SystemInfo = 1
    }
}
