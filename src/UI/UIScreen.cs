using UnityEngine;

namespace HotelTogether.UI
{
    // Base of the runtime-built screens. Build gives each screen a stretched root under the
    // UI canvas; the screen starts hidden and UIRoot shows, hides and ticks it.
    public abstract class UIScreen
    {
        protected RectTransform Root { get; private set; }

        // Whether gameplay input should stop while this screen is up.
        public virtual bool BlocksGameplayInput => true;

        public void Build(Transform parent)
        {
            // A new child goes last, so this screen draws over the screens built before it.
            Root = UIFactory.CreateRect(parent, GetType().Name);
            UIFactory.Stretch(Root);
            OnBuild();
            Root.gameObject.SetActive(false);
        }

        // OnShow runs on every Show, also when the screen is already visible.
        public void Show()
        {
            Root.gameObject.SetActive(true);
            OnShow();
        }

        public void Hide()
        {
            Root.gameObject.SetActive(false);
        }

        public virtual void Tick()
        {
        }

        protected abstract void OnBuild();

        protected virtual void OnShow()
        {
        }
    }
}
