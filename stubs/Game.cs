// Plain stand-in for the game's own classes that ZalnoRix reads: the round with its unlockables
// and players. The example host fills them in.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public UnlockablesList unlockablesList;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableItem
{
    public string unlockableName;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerControlled;
        public int currentSuitID;
        public string playerUsername;
    }
}
