/*
 * Declares the option scales for clutter, lighting, maze complexity, mist density and difficulty,
 * each listed from least to most.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MistsofAvalor
{
    public enum ClutterDensity  { None, Normal, High, Higher, Extreme }
    public enum LightingLevel   { None, Some, More, Most }
    public enum MazeComplexity  { Normal, Hard, Extreme }
    public enum MistDensity     { None, Little, Normal, More, Most }
    public enum DifficultyLevel { Easy, Normal, Hardcore }
}
