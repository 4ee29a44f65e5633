/*
 * Defines the ordered step ids of a new installation, a German display title for each step, and
 * the ordered installation phase names. It also offers a lookup that turns a step id into its
 * title and falls back to the id itself.
 */
using System.Collections.Generic;

namespace PriroDex.PublicInstaller
{
    internal static class InstallerFlowContract
    {
        public const string Contract = "prirodex.public-installer-flow.v2";

        /// <summary>
        /// Array order is the step order, and every id listed here has an entry in StepTitles.
        /// </summary>
        public static readonly string[] NewInstallationSteps = new string[]
        {
            "welcome", "consent", "operating-mode", "account", "email-confirmation",
            "cell-selection", "existing-installation", "summary", "installation", "finish"
        };

        /// <summary>
        /// Keys compare ordinally, so "Welcome" with a capital letter finds no title.
        /// </summary>
        public static readonly IDictionary<string, string> StepTitles = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "welcome", "Willkommen" }, { "consent", "Beta & Datenschutz" }, { "operating-mode", "Betriebsart" },
            { "account", "Konto" }, { "email-confirmation", "E-Mail bestätigen" }, { "cell-selection", "Deine Cells" },
            { "existing-installation", "Dieser Computer" }, { "summary", "Zusammenfassung" }, { "installation", "Installation" }, { "finish", "Abschluss" }
        };

        /// <summary>
        /// Eight phase names, in the order they are shown.
        /// </summary>
        public static readonly string[] InstallationPhases = new string[]
        {
            "Manifest prüfen", "Payload laden", "Signatur prüfen", "Dateien vorbereiten", "Genesis erzeugen", "Runtime starten", "GUI verbinden", "Abschluss"
        };

        /// <summary>
        /// Unknown ids fall back to the id itself, e.g. Title("payment") returns "payment". A null
        /// id throws from TryGetValue.
        /// </summary>
        public static string Title(string stepId)
        {
            string title;
            return StepTitles.TryGetValue(stepId, out title) ? title : stepId;
        }
    }
}
