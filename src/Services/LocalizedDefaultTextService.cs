/*
 * Supplies built-in default document and email texts in five languages and rewrites a settings
 * object's texts on a language switch, keeping any text a user has edited. Get picks a language
 * entry, falling back to German, and swaps the German bracket placeholders in the email fields for
 * that language's token names. Apply calls Get once and then, for each of eleven settings fields,
 * lets ReplaceStandard decide whether the current value counts as a built-in text. A value counts
 * if it is empty, equals a legacy text, or equals that field in any language with either German or
 * localized placeholders. Only such values are overwritten, and NormalizeFactoryText makes
 * line-ending and outer-whitespace differences irrelevant to that test.
 */
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Holds no instance state; both lookup tables are static readonly and are only read after
/// initialization, so every result depends only on the arguments and the values already in the
/// settings object.
/// </summary>
public static class LocalizedDefaultTextService
{
    // These values intentionally mirror the existing German factory defaults and
    // add natural translations for the languages already supported by the app.
    private static readonly IReadOnlyDictionary<string, LocalizedDefaultTexts> Defaults =
        new Dictionary<string, LocalizedDefaultTexts>(StringComparer.OrdinalIgnoreCase)
        {
            ["de"] = new(
                "Die Designpauschale umfasst die beschriebene Gestaltung und die vereinbarten Korrekturrunden. Weitere Änderungen werden nach Aufwand berechnet.",
                "Sehr geehrte Damen und Herren,\n\nvielen Dank für Ihren Auftrag.\n\nAnbei erhalten Sie die Vorkassen-Zahlungsanforderung für die vereinbarten Leistungen. Bitte überweisen Sie den ausgewiesenen Betrag vor Beginn der Arbeiten.\n\nNach Zahlungseingang beginnen wir mit der Ausführung.\n\nMit freundlichen Grüßen\nIhr Team",
                "Sehr geehrte Damen und Herren,\n\nvielen Dank für die gute Zusammenarbeit.\n\nAnbei erhalten Sie die Abschlagsrechnung entsprechend dem vereinbarten Leistungsstand. Bitte begleichen Sie den ausgewiesenen Betrag innerhalb des angegebenen Zahlungsziels.\n\nMit freundlichen Grüßen\nIhr Team",
                "Ihr Angebot von Fernwerk Studio - [Angebotsnummer]",
                "[Anrede_Dynamisch],\n\nvielen Dank für Ihre Anfrage und das damit verbundene Interesse an unseren Dienstleistungen.\n\nAnbei erhalten Sie das gewünschte Angebot [Angebotsnummer] als PDF-Dokument im Anhang.\n\nBei Fragen oder Anpassungswünschen stehen wir Ihnen jederzeit gerne zur Verfügung. Wir freuen uns auf eine erfolgreiche Zusammenarbeit!\n\nMit freundlichen Grüßen\nIhr Team von Fernwerk Studio\n\ninfo@fernwerk-studio.example\nwww.fernwerk-studio.example",
                "Ihre Auftragsbestätigung von Fernwerk Studio - [Auftragsnummer]",
                "[Anrede_Dynamisch],\n\nvielen Dank für Ihren geschätzten Auftrag! Wir freuen uns sehr über Ihr Vertrauen und die Zusammenarbeit.\n\nAnbei erhalten Sie die offizielle Auftragsbestätigung [Auftragsnummer] als PDF-Dokument im Anhang. Wir werden nun wie besprochen mit der Umsetzung beginnen.\n\nSollten Sie noch kurzfristige Änderungswünsche oder Fragen haben, geben Sie uns einfach Bescheid.\n\nMit freundlichen Grüßen\nIhr Team von Fernwerk Studio\n\ninfo@fernwerk-studio.example\nwww.fernwerk-studio.example",
                "Ihre Rechnung von Fernwerk Studio - [Rechnungsnummer]",
                "[Anrede_Dynamisch],\n\nwir bedanken uns für den erteilten Auftrag und die erfolgreiche Zusammenarbeit.\n\nAnbei erhalten Sie die dazugehörige Rechnung [Rechnungsnummer] für die erbrachten Leistungen als PDF-Dokument im Anhang mit der Bitte um Ausgleich innerhalb des Zahlungsziels.\n\nMit freundlichen Grüßen\nIhr Team von Fernwerk Studio\ninfo@fernwerk-studio.example | www.fernwerk-studio.example",
                "Zahlungserinnerung zu Rechnung - [Rechnungsnummer]",
                "[Anrede_Dynamisch],\n\nsicherlich ist es im Alltagsstress untergegangen, aber wir konnten für die Rechnung [Rechnungsnummer] vom [Rechnungsdatum] leider noch keinen Zahlungseingang feststellen.\n\nAnbei erhalten Sie die Rechnung nochmals als PDF-Dokument im Anhang mit der Bitte, den offenen Betrag von [Bruttobetrag] innerhalb der nächsten 7 Tage auf unser bekanntes Bankkonto zu überweisen.\n\nSollte sich die Zahlung mit dieser E-Mail überschnitten haben, betrachten Sie dieses Schreiben bitte als gegenstandslos.\n\nMit freundlichen Grüßen\nIhr Team von Fernwerk Studio\ninfo@fernwerk-studio.example | www.fernwerk-studio.example"),
            ["en"] = new(
                "The design fee includes the described design work and the agreed revision rounds. Additional changes will be charged based on time spent.",
                "Dear Sir or Madam,\n\nthank you for your order.\n\nPlease find enclosed the advance payment request for the agreed services. Please transfer the stated amount before work begins.\n\nWe will begin carrying out the work once payment has been received.\n\nKind regards\nYour team",
                "Dear Sir or Madam,\n\nthank you for the successful cooperation.\n\nPlease find enclosed the progress invoice corresponding to the agreed stage of completion. Please settle the stated amount within the specified payment term.\n\nKind regards\nYour team",
                "Your quotation from Fernwerk Studio - [Angebotsnummer]",
                "[Anrede_Dynamisch],\n\nthank you for your enquiry and your interest in our services.\n\nPlease find the requested quotation [Angebotsnummer] attached as a PDF document.\n\nIf you have any questions or require adjustments, please feel free to contact us. We look forward to working with you.\n\nKind regards\nYour Fernwerk Studio team\n\ninfo@fernwerk-studio.example\nwww.fernwerk-studio.example",
                "Your order confirmation from Fernwerk Studio - [Auftragsnummer]",
                "[Anrede_Dynamisch],\n\nthank you very much for your valued order. We appreciate your trust and look forward to working with you.\n\nPlease find the official order confirmation [Auftragsnummer] attached as a PDF document. We will now begin implementation as agreed.\n\nIf you have any last-minute changes or questions, please let us know.\n\nKind regards\nYour Fernwerk Studio team\n\ninfo@fernwerk-studio.example\nwww.fernwerk-studio.example",
                "Your invoice from Fernwerk Studio - [Rechnungsnummer]",
                "[Anrede_Dynamisch],\n\nthank you for your order and the successful cooperation.\n\nPlease find the corresponding invoice [Rechnungsnummer] for the services provided attached as a PDF document. We kindly ask you to settle it within the payment term.\n\nKind regards\nYour Fernwerk Studio team\ninfo@fernwerk-studio.example | www.fernwerk-studio.example",
                "Payment reminder for invoice - [Rechnungsnummer]",
                "[Anrede_Dynamisch],\n\nwe understand that this may have been overlooked in the course of daily business, but we have not yet received payment for invoice [Rechnungsnummer] dated [Rechnungsdatum].\n\nThe invoice is attached again as a PDF. Please transfer the outstanding amount of [Bruttobetrag] to our known bank account within the next 7 days.\n\nIf your payment has crossed with this email, please disregard this reminder.\n\nKind regards\nYour Fernwerk Studio team\ninfo@fernwerk-studio.example | www.fernwerk-studio.example"),
            ["tr"] = new(
                "Tasarım ücreti, açıklanan tasarım çalışmasını ve kararlaştırılan revizyon turlarını kapsar. Ek değişiklikler harcanan süreye göre ücretlendirilir.",
                "Sayın Yetkili,\n\nsiparişiniz için teşekkür ederiz.\n\nKararlaştırılan hizmetlere ilişkin ön ödeme talebini ekte bilgilerinize sunarız. Lütfen belirtilen tutarı çalışmalar başlamadan önce havale ediniz.\n\nÖdeme tarafımıza ulaştıktan sonra çalışmalara başlayacağız.\n\nSaygılarımızla\nEkibiniz",
                "Sayın Yetkili,\n\nbaşarılı iş birliğiniz için teşekkür ederiz.\n\nKararlaştırılan iş ilerleme durumuna ilişkin hakediş faturasını ekte bilgilerinize sunarız. Lütfen belirtilen tutarı ödeme süresi içinde ödeyiniz.\n\nSaygılarımızla\nEkibiniz",
                "Fernwerk Studio teklifiniz - [Angebotsnummer]",
                "[Anrede_Dynamisch],\n\ntalebiniz ve hizmetlerimize gösterdiğiniz ilgi için teşekkür ederiz.\n\nİstediğiniz [Angebotsnummer] numaralı teklif PDF belgesi olarak ekte sunulmuştur.\n\nSorularınız veya değişiklik talepleriniz için her zaman bize ulaşabilirsiniz. Başarılı bir iş birliği dileriz.\n\nSaygılarımızla\nFernwerk Studio Ekibi\n\ninfo@fernwerk-studio.example\nwww.fernwerk-studio.example",
                "Fernwerk Studio sipariş onayınız - [Auftragsnummer]",
                "[Anrede_Dynamisch],\n\ndeğerli siparişiniz için çok teşekkür ederiz. Güveniniz ve iş birliğiniz bizi memnun etti.\n\nResmî [Auftragsnummer] numaralı sipariş onayı PDF belgesi olarak ekte sunulmuştur. Şimdi mutabık kaldığımız şekilde uygulamaya başlayacağız.\n\nSon dakika değişiklik talepleriniz veya sorularınız olursa lütfen bize bildirin.\n\nSaygılarımızla\nFernwerk Studio Ekibi\n\ninfo@fernwerk-studio.example\nwww.fernwerk-studio.example",
                "Fernwerk Studio faturanız - [Rechnungsnummer]",
                "[Anrede_Dynamisch],\n\nsiparişiniz ve başarılı iş birliğiniz için teşekkür ederiz.\n\nSunulan hizmetlere ait [Rechnungsnummer] numaralı fatura PDF belgesi olarak ekte yer almaktadır. Ödeme süresi içinde ödemenizi rica ederiz.\n\nSaygılarımızla\nFernwerk Studio Ekibi\ninfo@fernwerk-studio.example | www.fernwerk-studio.example",
                "Fatura için ödeme hatırlatması - [Rechnungsnummer]",
                "[Anrede_Dynamisch],\n\ngünlük yoğunlukta gözden kaçmış olabileceğini düşünüyoruz; ancak [Rechnungsdatum] tarihli [Rechnungsnummer] numaralı fatura için henüz ödeme alamadık.\n\nFatura PDF olarak yeniden ektedir. Açık [Bruttobetrag] tutarını önümüzdeki 7 gün içinde bilinen banka hesabımıza havale etmenizi rica ederiz.\n\nÖdemeniz bu e-posta ile aynı zamana denk geldiyse lütfen bu hatırlatmayı dikkate almayın.\n\nSaygılarımızla\nFernwerk Studio Ekibi\ninfo@fernwerk-studio.example | www.fernwerk-studio.example"),
            ["fr"] = new(
                "Le forfait design comprend la création décrite et les cycles de correction convenus. Toute modification supplémentaire sera facturée au temps passé.",
                "Madame, Monsieur,\n\nnous vous remercions pour votre commande.\n\nVeuillez trouver ci-joint la demande de paiement anticipé relative aux prestations convenues. Nous vous prions de régler le montant indiqué avant le début des travaux.\n\nNous commencerons l’exécution dès réception du paiement.\n\nCordialement\nVotre équipe",
                "Madame, Monsieur,\n\nnous vous remercions pour notre bonne collaboration.\n\nVeuillez trouver ci-joint la facture d’acompte correspondant à l’état d’avancement convenu. Nous vous prions de régler le montant indiqué dans le délai de paiement mentionné.\n\nCordialement\nVotre équipe",
                "Votre offre de Fernwerk Studio - [Angebotsnummer]",
                "[Anrede_Dynamisch],\n\nnous vous remercions pour votre demande et l’intérêt porté à nos services.\n\nVeuillez trouver en pièce jointe l’offre souhaitée [Angebotsnummer] au format PDF.\n\nNous restons à votre disposition pour toute question ou demande de modification et nous réjouissons de notre future collaboration.\n\nCordialement\nL’équipe Fernwerk Studio\n\ninfo@fernwerk-studio.example\nwww.fernwerk-studio.example",
                "Votre confirmation de commande de Fernwerk Studio - [Auftragsnummer]",
                "[Anrede_Dynamisch],\n\nnous vous remercions vivement pour votre commande et votre confiance.\n\nVeuillez trouver en pièce jointe la confirmation de commande officielle [Auftragsnummer] au format PDF. Nous allons commencer la réalisation comme convenu.\n\nN’hésitez pas à nous informer de toute modification de dernière minute ou de toute question.\n\nCordialement\nL’équipe Fernwerk Studio\n\ninfo@fernwerk-studio.example\nwww.fernwerk-studio.example",
                "Votre facture de Fernwerk Studio - [Rechnungsnummer]",
                "[Anrede_Dynamisch],\n\nnous vous remercions pour votre commande et notre collaboration fructueuse.\n\nVeuillez trouver en pièce jointe la facture correspondante [Rechnungsnummer] au format PDF pour les prestations réalisées. Nous vous prions de la régler dans le délai de paiement.\n\nCordialement\nL’équipe Fernwerk Studio\ninfo@fernwerk-studio.example | www.fernwerk-studio.example",
                "Rappel de paiement pour la facture - [Rechnungsnummer]",
                "[Anrede_Dynamisch],\n\ncela a certainement pu vous échapper dans le quotidien, mais nous n’avons pas encore constaté de règlement pour la facture [Rechnungsnummer] du [Rechnungsdatum].\n\nVous trouverez à nouveau la facture en pièce jointe au format PDF. Nous vous prions de virer le montant restant de [Bruttobetrag] sur notre compte bancaire habituel dans les 7 prochains jours.\n\nSi votre paiement a croisé cet e-mail, veuillez ne pas tenir compte de ce rappel.\n\nCordialement\nL’équipe Fernwerk Studio\ninfo@fernwerk-studio.example | www.fernwerk-studio.example"),
            ["it"] = new(
                "Il forfait design comprende il lavoro descritto e i cicli di revisione concordati. Le modifiche aggiuntive saranno addebitate in base al tempo impiegato.",
                "Gentili Signore e Signori,\n\nVi ringraziamo per il Vostro ordine.\n\nIn allegato trovate la richiesta di pagamento anticipato relativa alle prestazioni concordate. Vi preghiamo di versare l’importo indicato prima dell’inizio dei lavori.\n\nInizieremo l’esecuzione dopo aver ricevuto il pagamento.\n\nCordiali saluti\nIl Vostro team",
                "Gentili Signore e Signori,\n\nVi ringraziamo per la proficua collaborazione.\n\nIn allegato trovate la fattura di acconto corrispondente allo stato di avanzamento concordato. Vi preghiamo di versare l’importo indicato entro il termine di pagamento specificato.\n\nCordiali saluti\nIl Vostro team",
                "La Sua offerta di Fernwerk Studio - [Angebotsnummer]",
                "[Anrede_Dynamisch],\n\nLa ringraziamo per la richiesta e per l’interesse nei nostri servizi.\n\nIn allegato trova l’offerta richiesta [Angebotsnummer] in formato PDF.\n\nRestiamo a disposizione per domande o modifiche e saremo lieti di collaborare con Lei.\n\nCordiali saluti\nIl team di Fernwerk Studio\n\ninfo@fernwerk-studio.example\nwww.fernwerk-studio.example",
                "La Sua conferma d’ordine di Fernwerk Studio - [Auftragsnummer]",
                "[Anrede_Dynamisch],\n\nLa ringraziamo molto per il Suo ordine e per la fiducia accordataci.\n\nIn allegato trova la conferma d’ordine ufficiale [Auftragsnummer] in formato PDF. Procederemo ora con la realizzazione come concordato.\n\nPer modifiche dell’ultimo momento o domande, non esiti a contattarci.\n\nCordiali saluti\nIl team di Fernwerk Studio\n\ninfo@fernwerk-studio.example\nwww.fernwerk-studio.example",
                "La Sua fattura di Fernwerk Studio - [Rechnungsnummer]",
                "[Anrede_Dynamisch],\n\nLa ringraziamo per l’ordine e per la proficua collaborazione.\n\nIn allegato trova la fattura [Rechnungsnummer] relativa ai servizi forniti in formato PDF. La preghiamo di saldarla entro il termine di pagamento.\n\nCordiali saluti\nIl team di Fernwerk Studio\ninfo@fernwerk-studio.example | www.fernwerk-studio.example",
                "Promemoria di pagamento per fattura - [Rechnungsnummer]",
                "[Anrede_Dynamisch],\n\nprobabilmente è sfuggito nella routine quotidiana, ma non abbiamo ancora registrato il pagamento della fattura [Rechnungsnummer] del [Rechnungsdatum].\n\nLa fattura è nuovamente allegata in formato PDF. La preghiamo di versare l’importo aperto di [Bruttobetrag] sul nostro conto bancario entro i prossimi 7 giorni.\n\nSe il pagamento si è incrociato con questa e-mail, La preghiamo di ignorare il presente promemoria.\n\nCordiali saluti\nIl team di Fernwerk Studio\ninfo@fernwerk-studio.example | www.fernwerk-studio.example")
        };

    /// <summary>
    /// Returns the default texts for a language code matched without regard to case, with German
    /// for null, empty or unknown codes. Only the eight email subject and body fields go through
    /// LocalizePlaceholders; the design order, prepayment and partial invoice texts come back as
    /// stored. For example, the InvoiceEmailSubject from Get("EN") ends with "[InvoiceNumber]"
    /// instead of the stored "[Rechnungsnummer]".
    /// </summary>
    public static LocalizedDefaultTexts Get(string languageCode)
    {
        // The dictionary uses OrdinalIgnoreCase, so "FR" passes ContainsKey. Lowering it
        // afterwards matters because the switch in LocalizePlaceholders compares exact lowercase
        // strings, and an uppercase code would otherwise fall into its German arm. Null is turned
        // into an empty string first because Dictionary.ContainsKey throws on a null key; "" is
        // not a key, so the result is "de". The null-forgiving operator holds because this branch
        // is only taken when the key was found.
        var code = Defaults.ContainsKey(languageCode ?? string.Empty)
            ? languageCode!.ToLowerInvariant()
            : "de";
        // This lookup cannot miss: code is either a key that was just found or the literal "de",
        // which is in the table.
        var texts = Defaults[code];
        // The with expression produces a new value, so the shared entry in Defaults keeps its
        // German placeholders. Later calls, including the comparisons in ReplaceStandard,
        // therefore still see the stored form.
        return texts with
        {
            OfferEmailSubject = LocalizePlaceholders(texts.OfferEmailSubject, code),
            OfferEmailBody = LocalizePlaceholders(texts.OfferEmailBody, code),
            OrderConfirmationEmailSubject = LocalizePlaceholders(texts.OrderConfirmationEmailSubject, code),
            OrderConfirmationEmailBody = LocalizePlaceholders(texts.OrderConfirmationEmailBody, code),
            InvoiceEmailSubject = LocalizePlaceholders(texts.InvoiceEmailSubject, code),
            InvoiceEmailBody = LocalizePlaceholders(texts.InvoiceEmailBody, code),
            PaymentReminderEmailSubject = LocalizePlaceholders(texts.PaymentReminderEmailSubject, code),
            PaymentReminderEmailBody = LocalizePlaceholders(texts.PaymentReminderEmailBody, code)
        };
    }

    /// <summary>
    /// Updates the settings object's default texts in place for a new language, field by field.
    /// Each field either receives the localized default or keeps its current value, depending on
    /// ReplaceStandard. Nothing is returned, and no other settings properties are touched.
    /// </summary>
    public static void Apply(AppSettingItem settings, string languageCode)
    {
        // A null settings object throws ArgumentNullException before any lookup runs or any field
        // is written.
        ArgumentNullException.ThrowIfNull(settings);
        // Computed once and reused as the target for all eleven fields, so an unknown or null code
        // switches every replaceable field to German.
        var localized = Get(languageCode);
        // Each line passes the current value, the new value and a selector for that same field.
        // The Defaults comparison therefore only looks at this field in every language; for
        // example, DefaultDesignOrderText is checked against the five stored design texts, never
        // against email texts. An unrecognized value is written back unchanged.
        settings.DefaultDesignOrderText = ReplaceStandard(settings.DefaultDesignOrderText, localized.DesignOrderText, x => x.DesignOrderText);
        // Prepayment and partial invoice texts contain no placeholders, so their stored and
        // localized forms are identical. Only the five stored versions and the matching legacy
        // lines can be recognized here.
        settings.DefaultPrepaymentText = ReplaceStandard(settings.DefaultPrepaymentText, localized.PrepaymentText, x => x.PrepaymentText);
        settings.DefaultPartialInvoiceText = ReplaceStandard(settings.DefaultPartialInvoiceText, localized.PartialInvoiceText, x => x.PartialInvoiceText);
        // From here on the fields carry placeholders. The target uses the new language's token
        // names, and a recognized old value may hold either the German tokens or tokens localized
        // for an earlier language.
        settings.OfferEmailSubject = ReplaceStandard(settings.OfferEmailSubject, localized.OfferEmailSubject, x => x.OfferEmailSubject);
        // Bodies are compared in full after trimming, so a single changed character anywhere
        // inside keeps the user's body.
        settings.OfferEmailBody = ReplaceStandard(settings.OfferEmailBody, localized.OfferEmailBody, x => x.OfferEmailBody);
        settings.OrderConfirmationEmailSubject = ReplaceStandard(settings.OrderConfirmationEmailSubject, localized.OrderConfirmationEmailSubject, x => x.OrderConfirmationEmailSubject);
        settings.OrderConfirmationEmailBody = ReplaceStandard(settings.OrderConfirmationEmailBody, localized.OrderConfirmationEmailBody, x => x.OrderConfirmationEmailBody);
        settings.InvoiceEmailSubject = ReplaceStandard(settings.InvoiceEmailSubject, localized.InvoiceEmailSubject, x => x.InvoiceEmailSubject);
        settings.InvoiceEmailBody = ReplaceStandard(settings.InvoiceEmailBody, localized.InvoiceEmailBody, x => x.InvoiceEmailBody);
        // Reminder bodies are the only default texts that also carry [Rechnungsdatum] and
        // [Bruttobetrag], so those tokens are localized here as well.
        settings.PaymentReminderEmailSubject = ReplaceStandard(settings.PaymentReminderEmailSubject, localized.PaymentReminderEmailSubject, x => x.PaymentReminderEmailSubject);
        settings.PaymentReminderEmailBody = ReplaceStandard(settings.PaymentReminderEmailBody, localized.PaymentReminderEmailBody, x => x.PaymentReminderEmailBody);
    }

    /// <summary>
    /// Chooses between keeping the current text and taking the new default. The selector picks one
    /// field out of a LocalizedDefaultTexts record, so the same method serves every setting.
    /// </summary>
    private static string ReplaceStandard(string? current, string target, Func<LocalizedDefaultTexts, string> selector)
    {
        // Null becomes empty only so that normalization can run; the null case is still settled by
        // the IsNullOrWhiteSpace test on the raw value. The normalized value is then compared
        // ordinally and case-sensitively against every LegacyFactoryTexts entry, whatever field is
        // being checked. It is also compared against the selected field of every language, both as
        // stored and as returned by Get. An English text saved with [QuotationNumber] is therefore
        // recognized when switching to French. Get runs for all five codes on each call, and
        // legacy entries are normalized at every comparison.
        var normalizedCurrent = NormalizeFactoryText(current ?? string.Empty);
        // Replace only empty values or complete factory-standard texts. Any
        // customer-specific template remains untouched during a language switch.
        var isKnownStandard =
            string.IsNullOrWhiteSpace(current) ||
            LegacyFactoryTexts.Any(value => string.Equals(normalizedCurrent, NormalizeFactoryText(value), StringComparison.Ordinal)) ||
            Defaults.Values.Select(selector).Concat(Defaults.Keys.Select(code => selector(Get(code)))).Any(value =>
                string.Equals(normalizedCurrent, NormalizeFactoryText(value), StringComparison.Ordinal));

        // current is never null when it is returned here, because null makes IsNullOrWhiteSpace
        // true and selects target. A recognized value is replaced whole. The original spelling,
        // line endings included, survives only when nothing matched; for example, "Invoice
        // {InvoiceNumber}\r\n" normalizes to a legacy entry and is replaced.
        return isKnownStandard ? target : current!;
    }


    /// <summary>
    /// Extra texts that count as unmodified built-in values besides those in Defaults. They are
    /// short invoice subjects and bodies with a curly-brace invoice number token, plus short
    /// prepayment and progress invoice lines, each in five languages, and German email, prepayment
    /// and partial invoice bodies whose closing block differs from Defaults. The set's ordinal
    /// comparer is not used for lookups, because ReplaceStandard scans it with Any and normalizes
    /// each entry. Inner spacing is compared exactly, so the triple line breaks in the last two
    /// entries must be present for a match.
    /// </summary>
    private static readonly HashSet<string> LegacyFactoryTexts = new(StringComparer.Ordinal)
    {
        // Rechnung
        "Rechnung {InvoiceNumber}","Invoice {InvoiceNumber}","Fatura {InvoiceNumber}","Facture {InvoiceNumber}","Fattura {InvoiceNumber}",
        "Guten Tag,\n\nim Anhang erhalten Sie Ihre Rechnung {InvoiceNumber}.\n\nMit freundlichen Grüßen",
        "Hello,\n\nPlease find attached your invoice {InvoiceNumber}.\n\nKind regards",
        "Merhaba,\n\n{InvoiceNumber} numaralı faturanız ekte sunulmuştur.\n\nSaygılarımızla",
        "Bonjour,\n\nVeuillez trouver ci-joint votre facture {InvoiceNumber}.\n\nCordialement",
        "Buongiorno,\n\nIn allegato trova la fattura {InvoiceNumber}.\n\nCordiali saluti",
        "Bitte überweisen Sie den ausgewiesenen Betrag vor Leistungsbeginn.",
        "Please transfer the stated amount before work begins.",
        "Lütfen belirtilen tutarı çalışma başlamadan önce havale edin.",
        "Veuillez verser le montant indiqué avant le début de la prestation.",
        "Si prega di versare l’importo indicato prima dell’inizio del lavoro.",
        "Abschlagsrechnung gemäß vereinbartem Leistungsstand.",
        "Progress invoice in accordance with the agreed stage of completion.",
        "Kararlaştırılan ilerleme durumuna göre hakediş faturası.",
        "Facture d’acompte selon l’état d’avancement convenu.",
        "Fattura di acconto in base allo stato di avanzamento concordato.",
        "[Anrede_Dynamisch],\n\nvielen Dank für Ihre Anfrage und das damit verbundene Interesse an unseren Dienstleistungen.\n\nAnbei erhalten Sie das gewünschte Angebot [Angebotsnummer] als PDF-Dokument im Anhang.\n\nBei Fragen oder Anpassungswünschen stehen wir Ihnen jederzeit gerne zur Verfügung. Wir freuen uns auf eine erfolgreiche Zusammenarbeit!\n\nMit freundlichen Grüßen\nIhr Team von Fernwerk Studio\nJonas Beispiel\ninfo@fernwerk-studio.example | www.fernwerk-studio.example",
        "[Anrede_Dynamisch],\n\nvielen Dank für Ihren geschätzten Auftrag! Wir freuen uns sehr über Ihr Vertrauen und die Zusammenarbeit.\n\nAnbei erhalten Sie die offizielle Auftragsbestätigung [Auftragsnummer] als PDF-Dokument im Anhang. Wir werden nun wie besprochen mit der Umsetzung beginnen.\n\nSollten Sie noch kurzfristige Änderungswünsche oder Fragen haben, geben Sie uns einfach Bescheid.\n\nMit freundlichen Grüßen\nIhr Team von Fernwerk Studio\nJonas Beispiel\ninfo@fernwerk-studio.example | www.fernwerk-studio.example",
        "[Anrede_Dynamisch],\n\nwir bedanken uns für den erteilten Auftrag und die erfolgreiche Zusammenarbeit.\n\nAnbei erhalten Sie die dazugehörige Rechnung [Rechnungsnummer] für die erbrachten Leistungen als PDF-Dokument im Anhang mit der Bitte um Ausgleich innerhalb des Zahlungsziels.\n\nMit freundlichen Grüßen\nIhr Team von Fernwerk Studio\nJonas Beispiel\ninfo@fernwerk-studio.example | www.fernwerk-studio.example",
        "[Anrede_Dynamisch],\n\nsicherlich ist es im Alltagsstress untergegangen, aber wir konnten für die Rechnung [Rechnungsnummer] vom [Rechnungsdatum] leider noch keinen Zahlungseingang feststellen.\n\nAnbei erhalten Sie die Rechnung nochmals als PDF-Dokument im Anhang mit der Bitte, den offenen Betrag von [Bruttobetrag] innerhalb der nächsten 7 Tage auf unser bekanntes Bankkonto zu überweisen.\n\nSollte sich die Zahlung mit dieser E-Mail überschnitten haben, betrachten Sie dieses Schreiben bitte als gegenstandslos.\n\nMit freundlichen Grüßen\nIhr Team von Fernwerk Studio\nJonas Beispiel\ninfo@fernwerk-studio.example | www.fernwerk-studio.example",
        "Sehr geehrte Damen und Herren,\n\nwir bedanken uns für den erteilten Auftrag und die erfolgreiche Zusammenarbeit.\n\nAnbei erhalten Sie die dazugehörige Vorkassenrechnung für die erbrachten Leistungen als PDF-Dokument im Anhang mit der Bitte um direkten Ausgleich.\n\n\nMit freundlichen Grüßen\nIhr Team von Fernwerk Studio\nJonas Beispiel\ninfo@fernwerk-studio.example | www.fernwerk-studio.example",
        "Sehr geehrte Damen und Herren,\n\nwir bedanken uns für den erteilten Auftrag und die erfolgreiche Zusammenarbeit.\n\nAnbei erhalten Sie die dazugehörige Abschlagsrechnung für die erbrachten Leistungen als PDF-Dokument im Anhang mit der Bitte um direkten Ausgleich.\n\n\nMit freundlichen Grüßen\nIhr Team von Fernwerk Studio\nJonas Beispiel\ninfo@fernwerk-studio.example | www.fernwerk-studio.example"
    };

    /// <summary>
    /// Makes comparisons ignore line-ending style and leading or trailing whitespace while keeping
    /// inner spacing as it is. The order of the two replacements matters: handling "\r\n" first
    /// keeps a Windows line break as a single "\n", while replacing '\r' first would turn it into
    /// "\n\n". Example: " a\r\nb\r " becomes " a\nb\n " and then, after Trim, "a\nb".
    /// </summary>
    private static string NormalizeFactoryText(string value) =>
        value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();

    /// <summary>
    /// Rewrites the six bracketed German placeholder tokens used by the stored email texts into the
    /// token names of the given language, keeping the brackets. It expects the lowercase code
    /// produced by Get. Any other value, including "de" and "DE", maps each token to itself and
    /// leaves the text unchanged.
    /// </summary>
    private static string LocalizePlaceholders(string value, string languageCode)
    {
        // The tuple order must match the Replace chain below: salutation, quotation number, order
        // number, invoice number, invoice date, gross amount. A language only reaches its arm if
        // it is also a Defaults key, because Get turns every other code into "de".
        var (salutation, offer, order, invoice, invoiceDate, total) = languageCode switch
        {
            "en" => ("Dynamic_Salutation", "QuotationNumber", "OrderNumber", "InvoiceNumber", "InvoiceDate", "GrossAmount"),
            "tr" => ("Dinamik_Hitap", "TeklifNumarası", "SiparişNumarası", "FaturaNumarası", "FaturaTarihi", "BrütTutar"),
            "fr" => ("Civilite_Dynamique", "NumeroDevis", "NumeroCommande", "NumeroFacture", "DateFacture", "MontantBrut"),
            "it" => ("Saluto_Dinamico", "NumeroOfferta", "NumeroOrdine", "NumeroFattura", "DataFattura", "ImportoLordo"),
            _ => ("Anrede_Dynamisch", "Angebotsnummer", "Auftragsnummer", "Rechnungsnummer", "Rechnungsdatum", "Bruttobetrag")
        };

        // Matching includes the square brackets and is ordinal. A bare word such as
        // Rechnungsnummer in running text, a token in another case, or a curly-brace token stays
        // as it is. For "fr", "[Rechnungsnummer] du [Rechnungsdatum]" becomes "[NumeroFacture] du
        // [DateFacture]". No produced token equals a German token searched for later in the chain,
        // so the order of the steps does not change the result.
        return value
            .Replace("[Anrede_Dynamisch]", "[" + salutation + "]", StringComparison.Ordinal)
            .Replace("[Angebotsnummer]", "[" + offer + "]", StringComparison.Ordinal)
            .Replace("[Auftragsnummer]", "[" + order + "]", StringComparison.Ordinal)
            .Replace("[Rechnungsnummer]", "[" + invoice + "]", StringComparison.Ordinal)
            .Replace("[Rechnungsdatum]", "[" + invoiceDate + "]", StringComparison.Ordinal)
            .Replace("[Bruttobetrag]", "[" + total + "]", StringComparison.Ordinal);
    }
}
