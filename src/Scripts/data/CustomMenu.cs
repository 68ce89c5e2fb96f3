/*
 * Builds difficulty-menu category groups by cloning existing menu children into a template and
 * stamping copies of it. The constructor clones the Easy entry and two line breaks under the
 * parent to make the template. CreateNew copies the template for one category, places the title
 * and first line according to the button count, and moves the given difficulty buttons into the
 * copy. It then recreates the second line break and records everything in the caller's toAppear
 * list. Destroy removes the template, after which CreateNew logs an error and returns null.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltrakillLayerConfigurator.Data
{
    public class DifficultyMenuCategoryObject
    {
        private GameObject template;
        public GameObject Parent;
        /// <summary>
        /// Name, Line1 and Line2 refer to the clones inside the template, not to the ones in each
        /// category that CreateNew makes.
        /// </summary>
        public Transform Name;
        public Transform Line1;
        public Transform Line2;

        public DifficultyMenuCategoryObject(GameObject parent)
        {
            Parent = parent;
            template = new GameObject(
                        "Category Template",
                        typeof(RectTransform),
                        typeof(LayoutElement),
                        typeof(Image),
                        typeof(VerticalLayoutGroup)
                    );

            // The template sits under the parent so that its rect settings can mirror the menu's,
            // and its scale is reset after parenting.
            template.transform.parent = Parent.transform;
            template.transform.localScale = new Vector3(1f, 1f, 1f);

            RectTransform rt = template.GetComponent<RectTransform>();
            RectTransform prt = Parent.GetComponent<RectTransform>();

            VerticalLayoutGroup vlx = template.GetComponent<VerticalLayoutGroup>();
            // The group neither sizes nor expands its children; it only aligns them to the lower
            // left with 4 units of spacing.
            vlx.childAlignment = TextAnchor.LowerLeft;
            vlx.childForceExpandHeight = false;
            vlx.childForceExpandWidth = false;
            vlx.childControlWidth = false;
            vlx.childControlHeight = false;
            vlx.spacing = 4;

            Image image = template.GetComponent<Image>();
            // A clear image keeps the template's background invisible.
            image.color = Color.clear;

            rt.sizeDelta = prt.sizeDelta;
            rt.anchorMax = prt.anchorMax;
            rt.anchorMin = prt.anchorMin;
            rt.pivot = prt.pivot;

            // The parent must have children named Easy, LineBreak (1) and LineBreak (3). The
            // clones are renamed so that CreateNew can find them in each copy.
            Name = Object.Instantiate(
                    parent.transform.Find("Easy"),
                    template.transform);
            Name.name = "Category Title";

            Line1 = Object.Instantiate(
                    parent.transform.Find("LineBreak (1)"),
                    template.transform);
            Line1.name = "LineBreak 1";

            Line2 = Object.Instantiate(
                    parent.transform.Find("LineBreak (3)"),
                    template.transform);
            Line2.name = "LineBreak 2";

            template.transform.localScale = new Vector3(1f, 1f, 1f);
        }

        public GameObject CreateNew(
            ref List<GameObject> toAppear,
            string category,
            List<DifficultySelectButton> buttons)
        {
            // With no buttons the method returns null, so an empty category creates no object.
            if (template == null)
            {
                LayerPlugin.Log.Error("Missing Template");
                return null;
            }

            else if (buttons.Count == 0)
            {
                return null;
            }

            template.transform.localScale = new Vector3(1f, 1f, 1f);

            // The copy is created with no parent and this method never reparents it, so placing it
            // is left to the caller.
            GameObject go = Object.Instantiate(template);
            go.name = "Category (" + category.ToLower() + ")";
            go.transform.localScale = new Vector3(1f, 1f, 1f);

            // Height grows by 27.5 per button: 4 buttons give 55*2-25 = 85, putting the title at y
            // 135 and the first line at y 115.
            float height = 55f * (buttons.Count / 2f) - 25f;

            Transform Name = go.transform.Find("Category Title");
            if (Name == null)
            {
                LayerPlugin.Log.Error("Missing Category Title");
                // The early returns hand back the copy before any button is moved or anything is
                // added to toAppear.
                return go;
            }

            Name.localPosition = new Vector3(17f, height + 50f, 0f);
            Name.localScale = new Vector3(1f, 1f, 1f);
            TMPro.TextMeshProUGUI comp = Name.GetComponent<TextMeshProUGUI>();
            comp.text = category;

            Transform line1 = go.transform.Find("LineBreak 1");
            if (line1 == null)
            {
                LayerPlugin.Log.Error("Missing LineBreak 1");
                return go;
            }

            line1.localPosition = new Vector3(0f, height + 30f, 0f);
            line1.localScale = new Vector3(1f, 1f, 1f);
            foreach(DifficultySelectButton button in buttons)
            {
                if (button == null)
                    continue;
                // Moves each non-null button out of its current parent and into this category.
                button.transform.SetParent(go.transform);
                button.transform.localScale = new Vector3(1f, 1f, 1f);
            }

            Transform original_line2 = go.transform.Find("LineBreak 2");
            // The second line break is replaced by a fresh clone, which becomes the last sibling
            // after the buttons and keeps the original's active state. Destroy is deferred, so the
            // original stays until the frame ends.
            Transform line2 = Object.Instantiate(original_line2, original_line2.parent);
            line2.gameObject.SetActive(original_line2.gameObject.activeSelf);
            Object.Destroy(original_line2.gameObject);

            if (line2 == null)
            {
                LayerPlugin.Log.Error("Missing LineBreak 2");
                return go;
            }

            line2.localScale = new Vector3(1f, 1f, 1f);

            // toAppear receives the title, the first line, the buttons and the second line, in
            // display order.
            toAppear.Add(Name.gameObject);
            toAppear.Add(line1.gameObject);
            foreach (var button in buttons)
            {
                if (button == null)
                    continue;
                toAppear.Add(button.gameObject);

                // Buttons start inactive. Clicking one clears the event system's selection, and
                // each button gets a score component through GetOrAddComponent.
                button.gameObject.SetActive(false);
                button.gameObject.GetComponent<Button>().onClick.AddListener(() =>
                {
                    EventSystem.current.SetSelectedGameObject(null);
                });

                button.GetOrAddComponent<Scripts.DifficultySelectScoreButton>();
            }

            toAppear.Add(line2.gameObject);

            go.transform.localScale = new Vector3(1f, 1f, 1f);

            return go;
        }

        /// <summary>
        /// Destroys only the template; categories already created stay in place.
        /// </summary>
        public void Destroy()
        {
            Object.Destroy(template);
        }
    }
}
