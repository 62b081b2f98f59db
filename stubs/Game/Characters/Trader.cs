// Stand-in for the game (not the real game): a merchant (Trader); only its type is used.
using UnityEngine;

public class Trader : MonoBehaviour
{
}
