namespace HotelTogether.Interaction
{
    /// <summary>
    /// What an interactable offers the current interactor: whether anything is available, the
    /// HUD prompt, the input mode and, for continuous work, its progress.
    /// </summary>
    public struct InteractionInfo
    {
        public bool Available;
        public string Prompt;
        public InteractionMode Mode;
        public float Progress01;

        public static InteractionInfo Unavailable => default;

        public static InteractionInfo Press(string prompt)
        {
            return new InteractionInfo { Available = true, Prompt = prompt, Mode = InteractionMode.Press };
        }

        public static InteractionInfo Continuous(string prompt, float progress01)
        {
            return new InteractionInfo { Available = true, Prompt = prompt, Mode = InteractionMode.Continuous, Progress01 = progress01 };
        }
    }
}
