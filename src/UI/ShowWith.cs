using UnityEngine;

namespace PassiveTree.UI
{
    // Lifecycle link for scene-owned decorations: whenever this component's object is enabled, the decoration
    // goes on too, it turns off when this object is disabled, and it is destroyed along with this object.
    public class ShowWith : MonoBehaviour
    {
        public GameObject Target;

        /// <summary>
        /// Target is switched with this object's enabled state in both directions, so it never
        /// stays visible after this object is hidden.
        /// </summary>
        private void OnEnable()
        {
            if (Target != null) Target.SetActive(true);
        }

        private void OnDisable()
        {
            if (Target != null) Target.SetActive(false);
        }

        private void OnDestroy()
        {
            // Destroying here ties the decoration's lifetime to this object's.
            if (Target != null) Destroy(Target);
        }
    }
}
