namespace QFramework.Example
{
    /// <summary>
    /// Describes chat skill switch button rendering.
    /// Default mode is the bottom-left icon: clicking Default expands the skill
    /// selector at its original position for selection or switching back to Default.
    /// After a skill is selected, clicking the active skill switches back to Default.
    /// When no skill is available, the bottom-left icon remains Default.
    /// </summary>
    public readonly struct UIChatSkillSwitchState
    {
        public readonly bool CanSwitch;
        public readonly bool ShowDefaultIcon;
        public readonly bool ShowSkillIcon;
        public readonly bool ShouldExpandSelector;
        public readonly SkillChatMode ButtonTargetMode;

        public UIChatSkillSwitchState(
            bool canSwitch,
            bool showDefaultIcon,
            bool showSkillIcon,
            bool shouldExpandSelector,
            SkillChatMode buttonTargetMode)
        {
            CanSwitch = canSwitch;
            ShowDefaultIcon = showDefaultIcon;
            ShowSkillIcon = showSkillIcon;
            ShouldExpandSelector = shouldExpandSelector;
            ButtonTargetMode = buttonTargetMode;
        }
    }

    public static class UIChatSkillSwitchStateResolver
    {
        /// <summary>
        /// A click with no skill available cannot switch and keeps the Default icon; from a skill
        /// mode it returns to Normal; from Normal it asks for the selector to expand.
        /// </summary>
        public static UIChatSkillSwitchState ResolveButtonClick(
            SkillChatMode currentMode,
            bool hasSkill1,
            bool hasSkill2)
        {
            bool hasAnySkill = hasSkill1 || hasSkill2;
            if (!hasAnySkill)
            {
                return new UIChatSkillSwitchState(
                    false,
                    true,
                    false,
                    false,
                    SkillChatMode.Normal);
            }

            // Any non-Normal mode counts as an active skill, so clicking it always targets Normal
            // rather than another skill.
            if (currentMode != SkillChatMode.Normal)
            {
                return new UIChatSkillSwitchState(
                    true,
                    true,
                    false,
                    false,
                    SkillChatMode.Normal);
            }

            return new UIChatSkillSwitchState(
                true,
                true,
                false,
                true,
                SkillChatMode.Normal);
        }

        /// <summary>
        /// Display only shows the skill icon when a skill exists and the mode is not Normal; the
        /// target mode then stays the current mode.
        /// </summary>
        public static UIChatSkillSwitchState ResolveDisplay(
            SkillChatMode currentMode,
            bool hasAnySkill)
        {
            if (!hasAnySkill || currentMode == SkillChatMode.Normal)
            {
                // CanSwitch mirrors hasAnySkill here, so the Default icon is shown but inert when
                // nothing is available.
                return new UIChatSkillSwitchState(
                    hasAnySkill,
                    true,
                    false,
                    false,
                    SkillChatMode.Normal);
            }

            return new UIChatSkillSwitchState(
                true,
                false,
                true,
                false,
                currentMode);
        }
    }
}
