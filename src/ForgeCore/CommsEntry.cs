using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using Enemies;
using GameData;
using GTFO.API.Utilities;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace ForgeCore;

/// <summary>One entry of <see cref="Comms.Entries"/>, in the game's panel order.</summary>
public readonly record struct CommsEntry(uint Category, uint Text, uint Dialog);
