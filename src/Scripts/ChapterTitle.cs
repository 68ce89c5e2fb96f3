/*
 * Keeps a chapter heading's label and, on enable, hides the previous heading when none of that
 * heading's buttons are active, linking headings through previous.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UltrakillLayerConfigurator.Scripts
{
    public class ChapterTitle : MonoBehaviour
    {
        public ChapterTitle previous;
        public string name;

        public List<Button> buttons = new();

        void Awake()
        {
            // The label is cached once here because OnEnable may overwrite it, and each enable
            // restores it first.
            name = transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text;
        }

        void OnEnable()
        {
            transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text = name;

            // Headings with no registered buttons never hide their predecessor.
            if (buttons.Count == 0) return;

            if (previous != null)
            {
                bool shouldDisablePrev = true;

                foreach (var button in previous.buttons)
                {
                    if (button.gameObject.activeSelf)
                    {
                        shouldDisablePrev = false;
                    }
                }

                if (shouldDisablePrev)
                {
                    
                    // When the hidden heading's label contains "secondary" (ignoring case), this
                    // heading takes over that label so the text still shows.
                    if (previous.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text.ToLower().Contains("secondary") == true)
                    {
                        transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text = previous.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text;
                    }

                    previous.gameObject.SetActive(false);
                }
            }
        }
    }
}
