namespace RaldeTix.Services;

/// <summary>
/// The page names the custom save ValidateSave and the tests ...Sleep; they are the same actions.
/// </summary>
public enum ClockValueAction
{
    TestCustom,
    SaveCustom,
    TestAutomatic,
    UseAutomatic,
    ValidateSave = SaveCustom,
    TestCustomSleep = TestCustom,
    TestAutomaticSleep = TestAutomatic
}
