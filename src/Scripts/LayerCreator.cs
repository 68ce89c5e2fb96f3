/*
 * Declares LayerCreator as an empty class with no fields, constructors or methods, so it has no
 * behaviour or state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UltrakillLayerConfigurator.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Logger = BepInEx.Logging.Logger;
using Scene = UnityEngine.SceneManagement.Scene;

namespace UltrakillLayerConfigurator.Scripts
{
    public class LayerCreator
    {
    }
}
