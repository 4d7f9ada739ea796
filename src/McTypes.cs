namespace MigratingCreatures
{
    /// <summary>
    /// The part of the day in which a group may travel.
    /// </summary>
    internal enum ActiveTime
    {
        Any = 0,
        Day = 1,
        Night = 2
    }

    // How a group moves while travelling.
    internal enum TravelMode
    {
        /// <summary>
        /// How a group travels: Purposeful or Ranging.
        /// </summary>
        Purposeful = 0,
        Ranging = 1
    }

    // Who a group is made of.
    internal enum GroupKind
    {
        Lone = 0,
        Pack = 1,
        Herd = 2
    }

    // What a group is doing.
    internal enum GroupState
    {
        Travelling = 0,
        Resting = 1,
        Stopped = 2,
        /// <summary>
        /// Materialised means the group has real creatures in the world, and mc_regen refuses it.
        /// </summary>
        Materialised = 3,
        Expired = 4
    }
}
