// The start. It plays the host's part and no more: the loader loads the plug-in dll, the game
// loads its scene, and the engine runs a few seconds of frames.
using System;
using System.IO;
using BepInEx;
using UnityEngine;

Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "WindTotem.dll"));
GameScene.Load();
Engine.Run(3f);
