using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>The credits engine calls.</summary>
public static class CreditsFunctions
{
    public static Scripting.EngineFunctionRegistry RegisterCredits(this Scripting.EngineFunctionRegistry r, GameWorld w)
    {
        // "Actions/Functions - StartCreditSequence" - CT 216. The string comes from the second argument, or from the
        // call's extra argument when only one was passed; empty when neither carries one.
        r.Register("StartCreditSequence", c =>
        {
            bool flag = c.GetInt(0) != 0;
            // A second argument wins over the extra argument. The extra one is used only when it
            // is typed as a string, so a non-string extra argument also gives the empty name.
            string name = c.ArgumentCount > 1 ? c.GetString(1)
                : c.ExtraArgument is { Type: Scripting.NwType.String } extra ? extra.String : "";
            // A nonzero first argument turns the flag on, so 2 or -1 count the same as 1.
            w.StartCreditSequence(flag, name);
            return Scripting.EngineResult.Void;
        });
        // "Actions/Functions - IsCreditSequenceInProgress" - CT 217: the camera script polls it to know when the roll ended.
        r.Register("IsCreditSequenceInProgress", _ => Scripting.EngineResult.Of(w.CreditsInProgress ? 1 : 0));
        return r;
    }
}
