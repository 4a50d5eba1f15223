// Stand-in for Unity (UnityEngine.UI): Selectable and its kinds (Button, Toggle, InputField, Scrollbar): state and events.
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }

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
        [System.Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        // The calls bound in the editor are copied by Instantiate, the listeners added at run time are not (UnityEvent).
        [SerializeField] private ButtonClickedEvent _onClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get { return _onClick; } }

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

        [System.Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        public OnValidateInput onValidateInput;
        [SerializeField] private OnChangeEvent _onValueChanged = new OnChangeEvent();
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
                bool changed = v != _text;
                _text = v;
                if (_caretPosition > _text.Length)
                    _caretPosition = _text.Length;
                if (changed)
                    onValueChanged.Invoke(_text);
            }
        }

        public OnChangeEvent onValueChanged { get { return _onValueChanged; } }

        public void MoveTextEnd(bool shift) { _caretPosition = _text.Length; }
    }
}
