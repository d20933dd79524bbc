/*
 * Holds the interface language as "es" or "en" and turns Spanish text into English when the
 * language is English. AplicarIdioma normalises the requested code and sets the thread's UI
 * culture. It then writes the Spanish or English text into the application's T_* resources and
 * raises IdiomaCambiado so listeners can refresh. Obtener and ObtenerFormato look up English texts
 * by key, while TraducirTexto matches whole Spanish strings; on a miss or in Spanish all three
 * fall back to the caller's text. Each lookup reads IdiomaActual when called, so texts fetched
 * earlier keep the old language until fetched again.
 */
using System.Globalization;

namespace Punto_de_Venta.Servicios;

/// <summary>
/// Interface language. Spanish is the source language: every caller passes the Spanish text as the
/// default, so only the English texts are held here. Applying a language also sets the T_* string
/// resources that the views read as DynamicResource.
/// </summary>
public static class IdiomaService
{
    /// <summary>
    /// Only AplicarIdioma writes this, and it stores NormalizarCodigo's result, so the value is
    /// always "es" or "en". It stays "es" until AplicarIdioma first runs.
    /// </summary>
    public static string IdiomaActual { get; private set; } = "es";

    /// <summary>
    /// Raised with a null sender at the end of every AplicarIdioma call. It fires even when the
    /// language did not change and even when setting the culture or resources threw.
    /// </summary>
    public static event EventHandler IdiomaCambiado;

    /// <summary>
    /// English texts for Obtener, with keys compared case-sensitively; a key absent here makes
    /// Obtener return the caller's Spanish default. Placeholders such as {0} must fit the arguments
    /// that ObtenerFormato callers pass.
    /// </summary>
    private static readonly Dictionary<string, string> Ingles = new()
    {
        ["ChartsExportPdf"] = "Export Report (PDF)",
        ["CommonNotice"] = "Notice",
        ["InvCountLabel"] = "Product count: {0}",
        ["InvLoadBatchBtn"] = "📦 Load Batch",
        ["InvLoadBatchLocked"] = "🔒 Batches",
        ["InvQuickLinkBtn"] = "Quick Link",
        ["InvQuickLinkLocked"] = "🔒 Quick Link",
        ["MainNavBarcodes"] = "Labels",
        ["MainNavCredits"] = "Credits",
        ["MainNavExport"] = "Export",
        ["MainNavPromos"] = "Promotions",
        ["MainSubtitleDefault"] = "Point of Sale",
        ["NotebookCopyError"] = "Could not copy to the clipboard",
        ["NotebookCounterFormat"] = "{0} characters | {1} lines",
        ["NotebookCreateError"] = "Error creating note: {0}",
        ["NotebookCreatedToast"] = "New note created",
        ["NotebookDeleteConfirmMsg"] = "Delete the note '{0}' from your notebook?",
        ["NotebookDeleteConfirmTitle"] = "Confirm Deletion",
        ["NotebookDeleteError"] = "Error deleting note: {0}",
        ["NotebookDeletedToast"] = "Note deleted",
        ["NotebookLoadError"] = "Error loading notebook: {0}",
        ["NotebookNewNoteTitle"] = "New Note",
        ["NotebookNoContent"] = "No content",
        ["NotebookNoPhoneWarn"] = "This note has no phone number",
        ["NotebookPhoneCopied"] = "Phone '{0}' copied to the clipboard",
        ["NotebookPhoneInvalid"] = "Enter a phone number of at least 10 digits",
        ["NotebookRegPlural"] = "{0} records",
        ["NotebookRegSingular"] = "1 record",
        ["NotebookSaveError"] = "Error saving",
        ["NotebookSaved"] = "Saved",
        ["NotebookSavedToast"] = "Note saved",
        ["NotebookSaving"] = "Saving...",
        ["NotebookUntitled"] = "Untitled",
        ["NotebookWelcomeTitle"] = "Quick Notes and Contacts",
        ["NotebookWelcomeContent"] = "Welcome to your notebook.\n\nUse this space for whatever your business needs:\n- Supplier and delivery contacts\n- Special customer orders\n- Maintenance or emergency services\n- Reminders and daily notes\n\nAdd new records with the '+ New Note' button or search any text from the top bar.",
        ["NotebookWhatsAppError"] = "Error opening WhatsApp: {0}",
        ["NotebookWhatsAppOpening"] = "Opening WhatsApp chat...",
        ["SettingsAccentDesc"] = "Choose the main colour for the system's buttons, selections and highlights.",
        ["SettingsAccentTitle"] = "Accent Colour",
        ["SettingsDriveAuto"] = "Automatic background backup",
        ["SettingsDriveUploadBtn"] = "☁️ Upload Backup to Google Drive",
        ["SettingsNavServer"] = "🌐  Local Server",
        ["SettingsNavWhatsApp"] = "📱  WhatsApp",
        ["SettingsRestoreConfirmBtn"] = "Restore Selected",
        ["SettingsRestoreConfirmTitle"] = "Confirm Restore",
        ["SettingsRestoreDriveWarn"] = "Could not list Drive backups: {0}",
        ["SettingsRestoreError"] = "Error restoring backup: {0}",
        ["SettingsRestoreFoundCount"] = "{0} backups found.",
        ["SettingsRestoreNoneFound"] = "No backups found.",
        ["SettingsRestoreSearchBtn"] = "Find Backups",
        ["SettingsRestoreSearchErr"] = "Error finding backups: {0}",
        ["SettingsRestoreSearching"] = "Searching...",
        ["SettingsRestoreSelectFirst"] = "Select a backup from the list first.",
        ["SettingsRestoreSuccess"] = "Backup restored. Restart the application to reload every view.",
        ["SettingsRestoreWorking"] = "Restoring...",
        ["SettingsSecurityPinDesc"] = "A password is asked on entering every section except Checkout.",
        ["SettingsSecurityPinTitle"] = "Ask for the administrator PIN",
        ["UpdateCountdownMsg"] = "The application will update and restart in {0} seconds...",
        ["UpdateSubtitle"] = "New version {0} was downloaded.",
        ["WelcomeAddressLocked"] = "Address (Optional) 🔒",
        ["WelcomeCashInvalid"] = "The opening cash amount has invalid characters. Use only digits and one decimal point.",
        ["WelcomePinInvalid"] = "The PIN must have at least 4 digits or be left empty for now.",
        ["WelcomePinLocked"] = "Administrator PIN (4 digits) 🔒",
        ["WelcomePinLockedDesc"] = "The security PIN and cancellation authorisation need the Premium Version.",
        ["WelcomePremiumTicketTooltip"] = "Ticket customisation is a Premium Version feature",
        ["WelcomePrinterNone"] = "(None / Later)",
        ["WelcomeStoreRequired"] = "The store name is required to continue.",
        ["WelcomeTicketFreeDefault"] = "THANK YOU FOR YOUR PURCHASE\nCome back soon",
        ["WelcomeTicketMsgDefault"] = "Thank you for your preference!",
        ["WelcomeTicketMsgLocked"] = "Ticket Message 🔒",
    };

    /// <summary>The T_* resources read by the views: Spanish and English text.</summary>
    private static readonly Dictionary<string, (string Es, string En)> Recursos = new()
    {
        ["T_Cobro_RequeridoConsultarProd_2"] = ("Escribe un codigo o nombre para buscar", "Type a code or name to search"),
        ["T_Cobro_PlaceholderBuscador_7"] = ("Buscar producto por codigo o nombre...", "Search product by code or name..."),
        ["T_Cobro_Productos_Total"] = ("Productos", "Products"),
        ["T_Cobro_Promociones_Total"] = ("Promociones", "Promotions"),
        ["T_Cobro_NumeroVenta"] = ("Venta No.", "Sale No."),
        ["T_Cobro_TotalPagar"] = ("TOTAL A PAGAR", "TOTAL DUE"),
        ["T_Cobro_FJ"] = ("Cobrar", "Charge"),
        ["T_Cobro_FB"] = ("Cobro", "Payment"),
        ["T_Cobro_FC"] = ("Agregar", "Add"),
        ["T_Cobro_FD"] = ("Atajo", "Shortcut"),
        ["T_Cobro_FI"] = ("Agregar a cuenta", "Add to bill"),
    };

    /// <summary>Whole Spanish texts that the program shows as they are: titles, views, payment methods.</summary>
    private static readonly Dictionary<string, string> Textos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Aviso"] = "Notice",
        ["Mensaje"] = "Message",
        ["Error"] = "Error",
        ["Confirmar"] = "Confirm",
        ["Confirmacion"] = "Confirmation",
        ["Advertencia"] = "Warning",
        ["Cobro"] = "Checkout",
        ["Ventas"] = "Sales",
        ["Inventario"] = "Inventory",
        ["Prestamos"] = "Credits",
        ["Promociones"] = "Promotions",
        ["Graficas"] = "Statistics",
        ["Configuracion"] = "Settings",
        ["Etiquetas"] = "Labels",
        ["Libreta"] = "Notebook",
        ["Activacion"] = "Activation",
        ["Efectivo"] = "Cash",
        ["Tarjeta"] = "Card",
        ["Transferencia"] = "Transfer",
        ["Mixto"] = "Mixed",
        ["Fiado"] = "Credit",
        ["Abono"] = "Payment",
    };

    /// <summary>"en", "en-US", "English" ... give "en"; anything else, empty included, gives "es".</summary>
    public static string NormalizarCodigo(string codigo)
    {
        // Null becomes empty, then the value is trimmed and lower-cased. For example, " EN-us "
        // gives "en-us" and so "en", and "Inglés" gives "inglés", which starts with "ing" and also
        // gives "en".
        var valor = (codigo ?? string.Empty).Trim().ToLowerInvariant();
        // Ordinal prefix checks; "es-MX", "fr" or an empty string all fall through to "es".
        return valor.StartsWith("en", StringComparison.Ordinal) || valor.StartsWith("ing", StringComparison.Ordinal) ? "en" : "es";
    }

    /// <summary>
    /// Compares against the stored normalised code, never against the raw argument given to
    /// AplicarIdioma.
    /// </summary>
    public static bool EsIngles() => IdiomaActual == "en";

    public static void AplicarIdioma(string codigo)
    {
        // Stored before anything that can throw, so the language switches even if the culture or
        // resources cannot be set.
        IdiomaActual = NormalizarCodigo(codigo);
        // A failure while setting the culture or the resources is only logged, and the event below
        // is still raised.
        try
        {
            // Only the calling thread's UI culture changes, and it is picked from the normalised
            // code.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(EsIngles() ? "en-US" : "es-MX");
            // Must run after IdiomaActual is set, because AplicarRecursos calls EsIngles() for
            // every entry.
            AplicarRecursos();
        }
        catch (Exception ex)
        {
            PosLogger.Warn("IdiomaService.AplicarIdioma", ex);
        }
        // Subscribers get a null sender and empty arguments, so they read IdiomaActual to learn
        // the new language.
        IdiomaCambiado?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Overwrites each T_* entry in the application-wide resources with the text for the current
    /// language. Views bound through DynamicResource then show the new value without being rebuilt.
    /// </summary>
    private static void AplicarRecursos()
    {
        var recursos = System.Windows.Application.Current?.Resources;
        // With no current WPF application there is nothing to update, and the method returns
        // without writing.
        if (recursos == null) return;
        // The indexer adds missing keys and replaces existing ones, so a repeated call only
        // rewrites the same values.
        foreach (var (clave, texto) in Recursos)
            recursos[clave] = EsIngles() ? texto.En : texto.Es;
    }

    /// <summary>
    /// Returns the English text only when the language is English and the key is non-null and found
    /// in Ingles. In every other case porDefecto comes back as given.
    /// </summary>
    public static string Obtener(string clave, string porDefecto)
    {
        return EsIngles() && clave != null && Ingles.TryGetValue(clave, out var texto) ? texto : porDefecto;
    }

    /// <summary>
    /// Picks the text through Obtener, then fills its placeholders. For example, with key
    /// "NotebookCounterFormat", arguments 12 and 3, and English active, the result is "12
    /// characters | 3 lines".
    /// </summary>
    public static string ObtenerFormato(string clave, string porDefecto, params object[] argumentos)
    {
        var formato = Obtener(clave, porDefecto);
        try
        {
            // string.Format throws FormatException for a malformed placeholder or for an index
            // beyond the arguments given.
            return string.Format(formato, argumentos);
        }
        catch (FormatException)
        {
            // The text is shown with its braces untouched rather than failing; "{0} records" with
            // no arguments comes back as "{0} records".
            return formato;
        }
    }

    /// <summary>
    /// Translates whole strings, not keys. The trimmed text must equal a Textos entry, ignoring
    /// case, so " ventas " and "VENTAS" both give "Sales", while "Ventas del dia" is returned as
    /// is.
    /// </summary>
    public static string TraducirTexto(string texto)
    {
        // In Spanish, or for null or empty input, the input is returned unchanged.
        if (!EsIngles() || string.IsNullOrEmpty(texto)) return texto;
        // On a miss the original text comes back untrimmed, keeping any surrounding spaces.
        return Textos.TryGetValue(texto.Trim(), out var traducido) ? traducido : texto;
    }
}
