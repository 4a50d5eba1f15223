// Stand-in for Unity (UnityEngine.UI): Selectable and its kinds (Button, Toggle, InputField, Scrollbar): state only.
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable = true;
        public Transition transition = Transition.ColorTint;

        private Graphic _targetGraphic;

        // Unity's editor points it at the object's own graphic when the component is added.
        public Graphic targetGraphic
        {
            get { return _targetGraphic != null ? _targetGraphic : (_targetGraphic = GetComponent<Graphic>()); }
            set { _targetGraphic = value; }
        }

        public virtual void Select()
        {
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent _onClick;
        private int _onClickOwner;

        // A copy made by Instantiate starts with no listeners, as in Unity (listeners added at run time are not
        // copied): the event belongs to the button whose id it was made under, and the copy's id differs.
        public ButtonClickedEvent onClick
        {
            get
            {
                if (_onClick == null || _onClickOwner != GetInstanceID()) onClick = new ButtonClickedEvent();
                return _onClick;
            }
            set { _onClick = value; _onClickOwner = GetInstanceID(); }
        }

        // A click as the event system delivers it: only on an active, enabled, interactable button.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable)
                onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        public bool isOn;
    }

    public class Scrollbar : Selectable
    {
    }

    public class InputField : Selectable
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public OnValidateInput onValidateInput;
        public int characterLimit;
        private int _caretPosition;

        private string _text = "";

        public string text
        {
            get { return _text; }
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit)
                    v = v.Substring(0, characterLimit);
                _text = v;
                if (_caretPosition > _text.Length)
                    _caretPosition = _text.Length;
            }
        }

        public void MoveTextEnd(bool shift) { _caretPosition = _text.Length; }
    }
}
