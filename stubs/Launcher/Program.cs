// The start: stands in for the game's executable with BepInEx's preloader. It loads the plug-ins
// under GAME_DIR/BepInEx/plugins (default: this program's own folder), loads the first scene and
// runs frames until Application.Quit() or until nothing is left to run.
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

Chainloader.Start(Path.GetFullPath(args.Length > 0 ? args[0] : AppContext.BaseDirectory));
SceneManager.LoadScene("InitScene");
while (Application.RunFrame()) { }
return 0;
