/*
 * Component that only holds a HeroChooseManager reference assigned in the Inspector.
 */
using GlobalSettings;
using Steamworks;
using UnityEngine;

public class OutGameUIMng : MonoBehaviour
{
    public HeroChooseManager heroChooseMng;
}
