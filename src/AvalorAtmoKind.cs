/*
 * Declares two atmosphere kinds: mist and torch.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MistsofAvalor
{
    public enum AvalorAtmoKind { Mist, Torch }
}
