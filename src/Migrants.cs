using UnityEngine;

namespace MigratingCreatures
{
    /// <summary>
    /// How the rest of the mod recognises a member of a herd.
    /// </summary>
    internal static class Migrants
    {
        /// <summary>Does this live character belong to a herd? Read from its ZDO.</summary>
        internal static bool IsMigrant(Character character)
        {
            if (character == null)
            {
                return false;
            }

            // The ZNetView comes through Reflect. Without a valid view there is no ZDO, and the
            // character counts as not a migrant.
            ZNetView nview = Reflect.NView(character);
            return nview != null && nview.IsValid() && IsMigrant(nview.GetZDO());
        }

        internal static bool IsMigrant(BaseAI ai)
        {
            if (ai == null)
            {
                return false;
            }

            // The registry's cached flag is used first; the ZDO is read only for creatures that
            // are not registered.
            MigrantTag tag = MigrantRegistry.Get(ai);
            if (tag != null)
            {
                return tag.MigrantFlag;
            }

            return IsMigrant(ai.GetComponent<Character>());
        }

        internal static bool IsMigrant(ZDO zdo)
        {
            // Only the exact value 1 marks a migrant. A missing key reads as 0.
            return zdo != null && zdo.GetInt(ZdoKeys.Migrant, 0) == 1;
        }

        /// <summary>Is this a migrant that is currently part of a group?</summary>
        internal static bool InHerd(ZDO zdo)
        {
            // A group id of 0 means the migrant belongs to no group.
            return IsMigrant(zdo) && zdo.GetInt(ZdoKeys.Group, 0) != 0;
        }

        /// <summary>Fast gate for hot paths: is there any member to care about at all?</summary>
        internal static bool AnyInWorld
        {
            get
            {
                // Also true before any tag is registered, once a running director has materialised
                // members whose objects may not be loaded yet.
                return MigrantRegistry.Count > 0 || Director.Running && Director.HasMaterialised;
            }
        }
    }
}
