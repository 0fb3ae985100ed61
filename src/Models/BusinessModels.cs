/*
 * Immutable records with value equality, describing an e-invoice export and an email delivery.
 */
using System;

namespace ZalriTia.Models;

/// <summary>
/// PdfFile is nullable, unlike XmlFile.
/// </summary>
public sealed record EInvoiceExportResult(
    string Format,
    string XmlFile,
    string? PdfFile);

public sealed record EmailDeliveryResult(
    string MessageId,
    string Recipient,
    DateTime SentAtUtc,
    int AttachmentCount);
