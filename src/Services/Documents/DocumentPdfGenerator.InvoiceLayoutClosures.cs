/*
 * Lays out the lower part of an invoice PDF with QuestPDF: the VAT summary header cells, a
 * top-to-bottom cascade of totals, and a closing band of legal notices, a verification QR code and
 * a signature block. InvoiceLayoutState holds the document model, the font size and the colors
 * that every builder reads, and it keeps the three closing-band column delegates once they are
 * first built. LineItemRowState and TotalsRows are small helpers that point back to that state
 * through their owner field. A line item's cells read their row background and item from
 * LineItemRowState, and the totals rows share one column descriptor through TotalsRows. The
 * single-field structs at the end each hold one layout value such as a color, a column descriptor
 * or a table descriptor.
 */
namespace Mon_Gestionnaire_Pro.Services.Documents
{
    public static partial class DocumentPdfGenerator
    {
        private sealed partial class InvoiceLayoutState
        {
            // Captured state of the invoice layout these row and cell builders belong to.
            internal DocumentModel model;
            /// <summary>
            /// Base text size for line items; the designation line is drawn half a point smaller.
            /// </summary>
            internal float baseFontSize;
            /// <summary>
            /// Background of the VAT summary header cells.
            /// </summary>
            internal QuestPDF.Infrastructure.Color headerBg;
            /// <summary>
            /// Color of the section headings, and background of the net-to-pay band unless economic
            /// printing is on.
            /// </summary>
            internal QuestPDF.Infrastructure.Color accent;
            /// <summary>
            /// Null until ComposeClosingBand first runs, which then stores a delegate to
            /// ComposeLegalNotices here so later calls reuse it.
            /// </summary>
            internal System.Action<QuestPDF.Fluent.ColumnDescriptor> noticesColumnBuilder;
            /// <summary>
            /// Filled lazily by ComposeClosingBand with a delegate to ComposeVerificationQr.
            /// </summary>
            internal System.Action<QuestPDF.Fluent.ColumnDescriptor> qrColumnBuilder;
            /// <summary>
            /// Filled lazily by ComposeClosingBand with a delegate to ComposeSignatureBlock.
            /// </summary>
            internal System.Action<QuestPDF.Fluent.ColumnDescriptor> signatureColumnBuilder;

            /// <summary>
            /// Adds three header cells in order, Taux, Base HT and Montant TVA, so the table it is
            /// given must define three columns in that order. Each h.Cell() call takes the next
            /// header slot.
            /// </summary>
            internal void WriteVatHeaderCells
            (
                QuestPDF.Fluent.TableCellDescriptor h
            )
            {
                // Rate cell: headerBg background, a 0.4 pt light-grey border, 2.5 pt padding and
                // bold 6.8 pt text, left-aligned.
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                (
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold
                    (
                        QuestPDF.Fluent.TextExtensions.Text
                        (
                            QuestPDF.Fluent.PaddingExtensions.Padding
                            (
                                QuestPDF.Fluent.StyledBoxExtensions.BorderColor
                                (
                                    QuestPDF.Fluent.StyledBoxExtensions.Border
                                    (
                                        QuestPDF.Fluent.StyledBoxExtensions.Background
                                        (
                                            h.Cell(),
                                            headerBg
                                        ),
                                        0.4f,
                                        QuestPDF.Infrastructure.Unit.Point
                                    ),
                                    QuestPDF.Helpers.Colors.Grey.Lighten1
                                ),
                                2.5f,
                                QuestPDF.Infrastructure.Unit.Point
                            ),
                            model.T("Taux")
                        )
                    ),
                    6.8f
                );
                // Same styling as the rate cell, but right-aligned so the amounts below it line up
                // on their right edge.
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                (
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold
                    (
                        QuestPDF.Fluent.TextExtensions.Text
                        (
                            QuestPDF.Fluent.AlignmentExtensions.AlignRight
                            (
                                QuestPDF.Fluent.PaddingExtensions.Padding
                                (
                                    QuestPDF.Fluent.StyledBoxExtensions.BorderColor
                                    (
                                        QuestPDF.Fluent.StyledBoxExtensions.Border
                                        (
                                            QuestPDF.Fluent.StyledBoxExtensions.Background
                                            (
                                                h.Cell(),
                                                headerBg
                                            ),
                                            0.4f,
                                            QuestPDF.Infrastructure.Unit.Point
                                        ),
                                        QuestPDF.Helpers.Colors.Grey.Lighten1
                                    ),
                                    2.5f,
                                    QuestPDF.Infrastructure.Unit.Point
                                )
                            ),
                            model.T("Base HT")
                        )
                    ),
                    6.8f
                );
                // Third header cell, right-aligned like the taxable base column.
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                (
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold
                    (
                        QuestPDF.Fluent.TextExtensions.Text
                        (
                            QuestPDF.Fluent.AlignmentExtensions.AlignRight
                            (
                                QuestPDF.Fluent.PaddingExtensions.Padding
                                (
                                    QuestPDF.Fluent.StyledBoxExtensions.BorderColor
                                    (
                                        QuestPDF.Fluent.StyledBoxExtensions.Border
                                        (
                                            QuestPDF.Fluent.StyledBoxExtensions.Background
                                            (
                                                h.Cell(),
                                                headerBg
                                            ),
                                            0.4f,
                                            QuestPDF.Infrastructure.Unit.Point
                                        ),
                                        QuestPDF.Helpers.Colors.Grey.Lighten1
                                    ),
                                    2.5f,
                                    QuestPDF.Infrastructure.Unit.Point
                                )
                            ),
                            model.T("Montant TVA")
                        )
                    ),
                    6.8f
                );
            }

            /// <summary>
            /// Writes the totals as a vertical cascade from the gross amount down to the amount
            /// still owed. Each AddAmountRow call appends one row to the column, so the call order
            /// here is the printed order. Optional rows appear only when their amount is above
            /// zero, and amounts are formatted with N0: grouped thousands, rounded to whole units,
            /// with separators taken from the current culture.
            /// </summary>
            internal void ComposeTotalsCascade
            (
                QuestPDF.Fluent.ColumnDescriptor tot
            )
            {
                // Gives AddAmountRow and RenderNetToPay one shared place to read the column and
                // the owning state from.
                DocumentPdfGenerator.TotalsRows totals = new DocumentPdfGenerator.TotalsRows();
                totals.owner = this;
                totals.tot = tot;
                // Bold 6.8 pt heading in the accent color, with 3 pt below it before the first
                // amount row.
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>
                (
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                    (
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold
                        (
                            QuestPDF.Fluent.TextExtensions.Text
                            (
                                QuestPDF.Fluent.PaddingExtensions.PaddingBottom
                                (
                                    totals.tot.Item(),
                                    3f,
                                    QuestPDF.Infrastructure.Unit.Point
                                ),
                                model.T("DÉTAIL & CALCULS EN CASCADE (SYSCOHADA)")
                            )
                        ),
                        6.8f
                    ),
                    accent
                );
                // Always printed; it is the starting point the later deductions and additions
                // apply to.
                totals.AddAmountRow
                (
                    model.T("Montant Brut HT :"),
                    $"{model.EffectiveMontantBrutHT:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                    false,
                    null
                );
                // Reductions and the resulting net commercial amount come as a pair; with no
                // reduction the commercial net would equal the gross and is left out.
                if (model.EffectiveReductionsCommercialesHT > 0m)
                {
                    // The minus sign is added in the text because the stored reduction is
                    // positive. For example, 15000 prints as "-15,000" plus the currency under an
                    // en-US culture.
                    totals.AddAmountRow
                    (
                        model.T("Réductions commerciales (3R) :"),
                        $"-{model.EffectiveReductionsCommercialesHT:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                        false,
                        QuestPDF.Helpers.Colors.Orange.Darken2
                    );
                    totals.AddAmountRow
                    (
                        model.T("Net commercial HT :"),
                        $"{model.EffectiveNetCommercialHT:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                        true,
                        null
                    );
                }
                // The discount block follows the same pattern: a negative orange row, then a bold
                // subtotal, shown only for a positive discount.
                if (model.EscompteHT > 0m)
                {
                    totals.AddAmountRow
                    (
                        model.T("Escompte :"),
                        $"-{model.EscompteHT:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                        false,
                        QuestPDF.Helpers.Colors.Orange.Darken2
                    );
                    totals.AddAmountRow
                    (
                        model.T("Net financier HT :"),
                        $"{model.EffectiveNetFinancierHT:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                        true,
                        null
                    );
                }
                // Transport has three outcomes: a charged amount, the words "Franco de port" in
                // the value column when nothing is charged and the delivery terms say so, or no
                // row at all.
                if (model.FraisTransportHT > 0m)
                {
                    string label;
                    // Blank or whitespace delivery terms fall back to the plain label, so the
                    // label never shows empty brackets.
                    if (!string.IsNullOrWhiteSpace(model.ConditionsLivraison))
                    {
                        // The delivery terms go through model.T and are then placed in the {0}
                        // slot of the label pattern, itself passed through model.T.
                        label =
                            model.T
                            (
                                "Frais de transport ({0}) :",
                                new object[]
                                {
                                    model.T(model.ConditionsLivraison)
                                }
                            );
                    }
                    else
                    {
                        label = model.T("Frais de transport :");
                    }

                    totals.AddAmountRow
                    (
                        label,
                        $"+{model.FraisTransportHT:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                        false,
                        QuestPDF.Helpers.Colors.Blue.Darken2
                    );
                }
                else if
                (
                    string.Equals
                    (
                        model.ConditionsLivraison,
                        "Franco de port",
                        global::System.StringComparison.OrdinalIgnoreCase
                    )
                )
                {
                    totals.AddAmountRow(model.T("Frais de transport :"), model.T("Franco de port"), false, null);
                }
                // The EmballagesConsignes flag picks one of two labels; the amount row is added
                // only when packaging costs are above zero.
                if (model.EmballagesHT > 0m)
                {
                    totals.AddAmountRow
                    (
                        model.T(model.EmballagesConsignes ? "Emballages consignés :" : "Emballages :"),
                        $"+{model.EmballagesHT:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                        false,
                        QuestPDF.Helpers.Colors.Blue.Darken2
                    );
                }
                // A 0.5 pt light-grey rule with 2 pt above and below separates the adjustments
                // from the tax summary.
                QuestPDF.Fluent.LineExtensions.LineHorizontal
                (
                    QuestPDF.Fluent.PaddingExtensions.PaddingVertical
                    (
                        totals.tot.Item(),
                        2f,
                        QuestPDF.Infrastructure.Unit.Point
                    ),
                    0.5f,
                    QuestPDF.Infrastructure.Unit.Point
                )
                .LineColor(QuestPDF.Helpers.Colors.Grey.Lighten1);
                // Printed from TotalHT and not worked out again from the rows above, so the
                // cascade shown and this base agree only as far as the model keeps them in step.
                totals.AddAmountRow
                (
                    model.T("Base imposable HT :"),
                    $"{model.TotalHT:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                    true,
                    null
                );
                totals.AddAmountRow
                (
                    model.T("Total TVA :"),
                    $"{model.TotalTVA:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                    false,
                    null
                );
                // Other taxes get a row only when positive; TotalTTC is printed as stored either
                // way.
                if (model.AutresTaxes > 0m)
                {
                    totals.AddAmountRow
                    (
                        model.T("Autres taxes :"),
                        $"+{model.AutresTaxes:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                        false,
                        null
                    );
                }
                totals.AddAmountRow
                (
                    model.T("TOTAL TTC :"),
                    $"{model.TotalTTC:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                    true,
                    null
                );
                // Deductions appear in dark orange just before the net band, and only when
                // positive.
                if (model.AcomptesAvoirsDeduits > 0m)
                {
                    totals.AddAmountRow
                    (
                        model.T("Avoirs / Acomptes déduits :"),
                        $"-{model.AcomptesAvoirsDeduits:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                        false,
                        QuestPDF.Helpers.Colors.Orange.Darken3
                    );
                }
                // With no deduction the band repeats TotalTTC. With a deduction it shows
                // NetAPayer, so a TTC of 118,000 with 18,000 deducted prints whatever NetAPayer
                // holds. Both fields here are set before RenderNetToPay is handed to Row, because
                // that method reads them.
                totals.netToPay =
                    (model.AcomptesAvoirsDeduits > 0m)
                        ? model.NetAPayer
                        : model.TotalTTC;
                // Economic printing swaps the accent fill for a very light grey, so the band needs
                // little ink.
                QuestPDF.Infrastructure.Color color =
                    model.Settings.EconomicPrinting
                        ? QuestPDF.Helpers.Colors.Grey.Lighten3
                        : accent;
                // White text is used only with the accent fill and when ShouldUseWhiteText judges
                // the configured primary color to need it. On the grey economic fill the text is
                // always black.
                totals.netFg =
                    (!model.Settings.EconomicPrinting
                     && ColorContrastHelper.ShouldUseWhiteText(model.Settings.PrimaryColor))
                        ? QuestPDF.Helpers.Colors.White
                        : QuestPDF.Helpers.Colors.Black;
                // The net band sits in its own item: 3 pt above it, then the fill, then 4.5 pt of
                // padding inside the fill around the label and amount.
                QuestPDF.Fluent.RowExtensions.Row
                (
                    QuestPDF.Fluent.PaddingExtensions.Padding
                    (
                        QuestPDF.Fluent.StyledBoxExtensions.Background
                        (
                            QuestPDF.Fluent.PaddingExtensions.PaddingTop
                            (
                                totals.tot.Item(),
                                3f,
                                QuestPDF.Infrastructure.Unit.Point
                            ),
                            color
                        ),
                        4.5f,
                        QuestPDF.Infrastructure.Unit.Point
                    ),
                    new System.Action<QuestPDF.Fluent.RowDescriptor>(totals.RenderNetToPay)
                );
                // The remaining balance row appears only when something is still owed, in bold
                // dark red.
                if (model.ResteAPayer > 0m)
                {
                    // An empty item with 2 pt top padding, used only as a gap between the net band
                    // and the balance row.
                    QuestPDF.Fluent.PaddingExtensions.PaddingTop
                    (
                        totals.tot.Item(),
                        2f,
                        QuestPDF.Infrastructure.Unit.Point
                    );
                    totals.AddAmountRow
                    (
                        model.T("Reste à payer :"),
                        $"{model.ResteAPayer:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}",
                        true,
                        QuestPDF.Helpers.Colors.Red.Darken2
                    );
                }
            }

            /// <summary>
            /// Splits the row into five parts from left to right: notices taking 3 relative shares,
            /// an 8 pt gap, the QR column at its natural width, a 10 pt gap, and the signature
            /// taking 1.7 shares. After the gaps and the QR width, the width left over is split 3 :
            /// 1.7; with 470 pt left, that gives 300 pt and 170 pt.
            /// </summary>
            internal void ComposeClosingBand
            (
                QuestPDF.Fluent.RowDescriptor row
            )
            {
                QuestPDF.Infrastructure.IContainer infoContainer = row.RelativeItem(3f);
                System.Action<QuestPDF.Fluent.ColumnDescriptor> info;
                // The assignment inside the condition reads the cached delegate; only when it is
                // null is a new one built and stored, so repeated calls on the same state reuse
                // one delegate.
                if ((info = noticesColumnBuilder) is null)
                {
                    info = (noticesColumnBuilder = new System.Action<QuestPDF.Fluent.ColumnDescriptor>(ComposeLegalNotices));
                }
                QuestPDF.Fluent.ColumnExtensions.Column(infoContainer, info);
                row.ConstantItem(8f, QuestPDF.Infrastructure.Unit.Point);
                QuestPDF.Infrastructure.IContainer qrContainer = row.AutoItem();
                System.Action<QuestPDF.Fluent.ColumnDescriptor> qr;
                if ((qr = qrColumnBuilder) is null)
                {
                    qr = (qrColumnBuilder = new System.Action<QuestPDF.Fluent.ColumnDescriptor>(ComposeVerificationQr));
                }
                QuestPDF.Fluent.ColumnExtensions.Column(qrContainer, qr);
                row.ConstantItem(10f, QuestPDF.Infrastructure.Unit.Point);
                // AlignRight makes the signature content hug the right edge of its relative share,
                // not stretch across it.
                QuestPDF.Infrastructure.IContainer signContainer =
                    QuestPDF.Fluent.AlignmentExtensions.AlignRight
                    (
                        row.RelativeItem(1.7f)
                    );
                System.Action<QuestPDF.Fluent.ColumnDescriptor> sign;
                if ((sign = signatureColumnBuilder) is null)
                {
                    sign = (signatureColumnBuilder = new System.Action<QuestPDF.Fluent.ColumnDescriptor>(ComposeSignatureBlock));
                }
                QuestPDF.Fluent.ColumnExtensions.Column(signContainer, sign);
            }

            /// <summary>
            /// Stacks the notices column: a bold accent heading, then the VAT exemption line, the
            /// legal mentions text and the notes. Each of the last three is added only when its
            /// condition holds and sits 2 pt below the item before it.
            /// </summary>
            internal void ComposeLegalNotices
            (
                QuestPDF.Fluent.ColumnDescriptor mc
            )
            {
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>
                (
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                    (
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold
                        (
                            QuestPDF.Fluent.TextExtensions.Text
                            (
                                mc.Item(),
                                model.T("MENTIONS LÉGALES, FISCALES & CERTIFICATION")
                            )
                        ),
                        6.8f
                    ),
                    accent
                );
                // The exemption line joins the label, " : " and EffectiveVatExemptionText in bold
                // dark grey. The text after the colon is not checked for blank values here.
                if (model.HasVatExemption)
                {
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>
                    (
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                        (
                            QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold
                            (
                                QuestPDF.Fluent.TextExtensions.Text
                                (
                                    QuestPDF.Fluent.PaddingExtensions.PaddingTop(mc.Item(), 2f, QuestPDF.Infrastructure.Unit.Point),
                                    model.T("EXONÉRATION TVA")
                                    + " : "
                                    + model.EffectiveVatExemptionText
                                )
                            ),
                            6.8f
                        ),
                        QuestPDF.Helpers.Colors.Grey.Darken4
                    );
                }
                // Legal mentions are printed as given, without model.T, at 6.6 pt with 1.2 line
                // height so longer paragraphs stay readable.
                if (!string.IsNullOrWhiteSpace(model.LegalMentionsText))
                {
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.LineHeight<QuestPDF.Fluent.TextBlockDescriptor>
                    (
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>
                        (
                            QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                            (
                                QuestPDF.Fluent.TextExtensions.Text
                                (
                                    QuestPDF.Fluent.PaddingExtensions.PaddingTop(mc.Item(), 2f, QuestPDF.Infrastructure.Unit.Point),
                                    model.LegalMentionsText
                                ),
                                6.6f
                            ),
                            QuestPDF.Helpers.Colors.Grey.Darken2
                        ),
                        1.2f
                    );
                }
                // Notes are put into the "Notes : {0}" pattern through model.T and printed in
                // italic, where the true argument turns italic on.
                if (!string.IsNullOrWhiteSpace(model.Notes))
                {
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>
                    (
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                        (
                            QuestPDF.Fluent.TextSpanDescriptorExtensions.Italic
                            (
                                QuestPDF.Fluent.TextExtensions.Text
                                (
                                    QuestPDF.Fluent.PaddingExtensions.PaddingTop(mc.Item(), 2f, QuestPDF.Infrastructure.Unit.Point),
                                    model.T
                                    (
                                        "Notes : {0}",
                                        new object[]
                                        {
                                            model.Notes
                                        }
                                    )
                                ),
                                true
                            ),
                            6.8f
                        ),
                        QuestPDF.Helpers.Colors.Grey.Darken3
                    );
                }
            }

            /// <summary>
            /// Builds the QR payload from the model, turns it into image bytes and draws the code
            /// with a caption under it. When no bytes come back, the image is skipped but the
            /// caption is still drawn.
            /// </summary>
            internal void ComposeVerificationQr
            (
                QuestPDF.Fluent.ColumnDescriptor qc
            )
            {
                byte[] array =
                    DocumentPdfGenerator.GenerateQrCodeBytes
                    (
                        DocumentQrPayload.Build
                        (
                            model
                        )
                    );
                if (array != null)
                {
                    // Centered in a 44 × 44 pt box; FitArea scales the image to fit inside the box
                    // and keeps its proportions.
                    QuestPDF.Fluent.ImageExtensions.Image
                    (
                        QuestPDF.Fluent.ConstrainedExtensions.Height
                        (
                            QuestPDF.Fluent.ConstrainedExtensions.Width
                            (
                                QuestPDF.Fluent.AlignmentExtensions.AlignCenter
                                (
                                    qc.Item()
                                ),
                                44f,
                                QuestPDF.Infrastructure.Unit.Point
                            ),
                            44f,
                            QuestPDF.Infrastructure.Unit.Point
                        ),
                        array
                    )
                    .FitArea();
                }
                // With fiscal certification data the caption names the certification system in the
                // {0} slot; without it, a generic verification caption is used.
                string text =
                    model.HasFneData
                        ? model.T
                        (
                            "CERTIFICATION FISCALE ({0})",
                            new object[]
                            {
                                model.FiscalCertificationSystem
                            }
                        )
                        : model.T("Vérification documentaire");
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>
                (
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                    (
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold
                        (
                            QuestPDF.Fluent.TextExtensions.Text
                            (
                                QuestPDF.Fluent.AlignmentExtensions.AlignCenter
                                (
                                    QuestPDF.Fluent.PaddingExtensions.PaddingTop
                                    (
                                        qc.Item(),
                                        1f,
                                        QuestPDF.Infrastructure.Unit.Point
                                    )
                                ),
                                text
                            )
                        ),
                        5.8f
                    ),
                    QuestPDF.Helpers.Colors.Grey.Darken3
                );
                // The certification number line needs both the data flag and a number that is not
                // blank. Otherwise the column ends after the caption.
                if (!model.HasFneData || string.IsNullOrWhiteSpace(model.FneNumero))
                {
                    return;
                }
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>
                (
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                    (
                        QuestPDF.Fluent.TextExtensions.Text
                        (
                            QuestPDF.Fluent.AlignmentExtensions.AlignCenter
                            (
                                qc.Item()
                            ),
                            model.FneNumero
                        ),
                        5.5f
                    ),
                    QuestPDF.Helpers.Colors.Black
                );
            }

            /// <summary>
            /// Stacks a bold caption, an optional signature image, a 105 pt rule and the company
            /// name, all right-aligned. The image slot always takes vertical space, so the rule
            /// stays roughly in place whether or not an image is drawn.
            /// </summary>
            internal void ComposeSignatureBlock
            (
                QuestPDF.Fluent.ColumnDescriptor sc
            )
            {
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>
                (
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                    (
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold
                        (
                            QuestPDF.Fluent.TextExtensions.Text
                            (
                                QuestPDF.Fluent.AlignmentExtensions.AlignRight
                                (
                                    sc.Item()
                                ),
                                model.T("Cachet & Signature de l'émetteur")
                            )
                        ),
                        7f
                    ),
                    QuestPDF.Helpers.Colors.Black
                );
                // The image is attempted only when signatures are turned on, a path is given and a
                // file exists at that path when this runs.
                if
                (
                    model.Settings.ShowSignature
                    && !string.IsNullOrWhiteSpace(model.SignaturePath)
                    && System.IO.File.Exists(model.SignaturePath)
                )
                {
                    // Any exception raised while the image is added is caught, and the block falls
                    // back to the empty 28 pt space instead of stopping the PDF composition.
                    try
                    {
                        QuestPDF.Fluent.ImageExtensions.Image
                        (
                            QuestPDF.Fluent.AlignmentExtensions.AlignRight
                            (
                                QuestPDF.Fluent.ConstrainedExtensions.Height
                                (
                                    QuestPDF.Fluent.PaddingExtensions.PaddingTop(sc.Item(), 2f, QuestPDF.Infrastructure.Unit.Point),
                                    38f,
                                    QuestPDF.Infrastructure.Unit.Point
                                )
                            ),
                            model.SignaturePath
                        )
                        .FitArea();
                    }
                    catch
                    {
                        // Empty 28 pt item standing in for the image, the same height as when no
                        // signature is shown.
                        QuestPDF.Fluent.ConstrainedExtensions.Height(sc.Item(), 28f, QuestPDF.Infrastructure.Unit.Point);
                    }
                }
                else
                {
                    // Same blank space when the signature is off or no file is found, so the rule
                    // and company name keep their position.
                    QuestPDF.Fluent.ConstrainedExtensions.Height(sc.Item(), 28f, QuestPDF.Infrastructure.Unit.Point);
                }
                // The signature line: 0.5 pt thick and 105 pt wide, held at the right edge by
                // AlignRight.
                QuestPDF.Fluent.LineExtensions.LineHorizontal
                (
                    QuestPDF.Fluent.ConstrainedExtensions.Width
                    (
                        QuestPDF.Fluent.AlignmentExtensions.AlignRight
                        (
                            sc.Item()
                        ),
                        105f,
                        QuestPDF.Infrastructure.Unit.Point
                    ),
                    0.5f,
                    QuestPDF.Infrastructure.Unit.Point
                )
                .LineColor(QuestPDF.Helpers.Colors.Grey.Darken1);
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>
                (
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>
                    (
                        QuestPDF.Fluent.TextExtensions.Text
                        (
                            QuestPDF.Fluent.AlignmentExtensions.AlignRight
                            (
                                QuestPDF.Fluent.PaddingExtensions.PaddingTop(sc.Item(), 1f, QuestPDF.Infrastructure.Unit.Point)
                            ),
                            model.CompanyName
                        ),
                        6.5f
                    ),
                    QuestPDF.Helpers.Colors.Grey.Darken2
                );
            }

            /// <summary>
            /// Passes the footer container and this state's model to the shared page-footer
            /// renderer; it adds nothing of its own.
            /// </summary>
            internal void ComposeFooter
            (
                QuestPDF.Infrastructure.IContainer footer
            )
            {
                DocumentPdfGenerator.RenderPageFooter
                (
                    footer,
                    model
                );
            }
        }

        /// <summary>
        /// Holds what one line item's cells need: the row background, the line item, and the owning
        /// layout state for font size and the model.
        /// </summary>
        private sealed class LineItemRowState
        {
            /// <summary>
            /// Background color applied by StyleLineCell, so every cell of a row gets the same
            /// shade.
            /// </summary>
            public QuestPDF.Infrastructure.Color rBg;
            public DocumentLineItem l;
            public DocumentPdfGenerator.InvoiceLayoutState owner;
            public LineItemRowState()
            {
            }

            /// <summary>
            /// Wraps a cell in order: ShowEntire so the cell is not split across pages, the row
            /// background, a 0.4 pt light-grey border, then 3.5 pt of padding inside the border.
            /// Because padding is applied last, the background and border surround the padded
            /// content.
            /// </summary>
            internal QuestPDF.Infrastructure.IContainer StyleLineCell(QuestPDF.Infrastructure.IContainer c)
            {
                return QuestPDF.Fluent.PaddingExtensions.Padding(QuestPDF.Fluent.StyledBoxExtensions.BorderColor(QuestPDF.Fluent.StyledBoxExtensions.Border(QuestPDF.Fluent.StyledBoxExtensions.Background(QuestPDF.Fluent.ElementExtensions.ShowEntire(c), this.rBg), 0.4f, QuestPDF.Infrastructure.Unit.Point), QuestPDF.Helpers.Colors.Grey.Lighten2), 3.5f, QuestPDF.Infrastructure.Unit.Point);
            }

            /// <summary>
            /// Writes the designation, then up to four small detail lines, each added only when its
            /// value is present: options in orange, serial number in grey, lot with an optional
            /// expiry date in blue, and warranty in green.
            /// </summary>
            internal void ComposeDescriptionCell(QuestPDF.Fluent.ColumnDescriptor dc)
            {
                // The designation uses the owner's base size minus 0.5, so a base of 8 gives 7.5
                // pt semibold black.
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.SemiBold<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(dc.Item(), this.l.FullDesignation)), this.owner.baseFontSize - 0.5f), QuestPDF.Helpers.Colors.Black);
                if (!string.IsNullOrWhiteSpace(this.l.OptionsDisplay))
                {
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(dc.Item(), this.l.OptionsDisplay), 6.8f), QuestPDF.Helpers.Colors.Orange.Darken3);
                }
                if (!string.IsNullOrWhiteSpace(this.l.SerialNumber))
                {
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(dc.Item(), this.owner.model.T("N° Série : {0}", new object[] { this.l.SerialNumber })), 6.8f), QuestPDF.Helpers.Colors.Grey.Darken2);
                }
                // Expiry is appended only when the lot line is shown and a date exists. For
                // example, lot A12 expiring 5 March 2026 reads "Lot : A12 · Exp. 05/03/2026"
                // before model.T is applied.
                if (!string.IsNullOrWhiteSpace(this.l.LotNumero))
                {
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(dc.Item(), this.owner.model.T("Lot : {0}", new object[] { this.l.LotNumero }) + (this.l.DateExpiration.HasValue ? this.owner.model.T(" · Exp. {0:dd/MM/yyyy}", new object[] { this.l.DateExpiration.Value }) : "")), 6.8f), QuestPDF.Helpers.Colors.Blue.Darken2);
                }
                // A warranty of zero or fewer months prints nothing.
                if (this.l.DureeGarantieMois > 0)
                {
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(dc.Item(), this.owner.model.T("Garantie : {0} mois", new object[] { this.l.DureeGarantieMois })), 6.8f), QuestPDF.Helpers.Colors.Green.Darken3);
                }
            }
        }

        /// <summary>
        /// Shared context for the totals cascade: the target column, the net band's text color and
        /// amount, and the owning state. ComposeTotalsCascade fills these fields before using them.
        /// </summary>
        private sealed class TotalsRows
        {
            public QuestPDF.Fluent.ColumnDescriptor tot;
            public QuestPDF.Infrastructure.Color netFg;
            public decimal netToPay;
            public DocumentPdfGenerator.InvoiceLayoutState owner;
            public TotalsRows()
            {
            }

            /// <summary>
            /// Adds one row: the label takes 1.3 shares and the right-aligned value 1 share, so 230
            /// pt of width splits into about 130 pt and 100 pt. Bold makes the label bold black and
            /// the value bold. The color only tints the value and is skipped when null.
            /// </summary>
            internal void AddAmountRow(string label, string val, bool bold = false, string color = null)
            {
                // The lambda captures label, val, bold and color, so each row keeps its own
                // values.
                QuestPDF.Fluent.RowExtensions.Row(QuestPDF.Fluent.PaddingExtensions.PaddingVertical(this.tot.Item(), 1.2f, QuestPDF.Infrastructure.Unit.Point), r =>
                {
                    QuestPDF.Fluent.TextBlockDescriptor textBlockDescriptor = QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(r.RelativeItem(1.3f), label), 7.6f);
                    if (bold)
                    {
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold<QuestPDF.Fluent.TextBlockDescriptor>(textBlockDescriptor), QuestPDF.Helpers.Colors.Black);
                    }
                    QuestPDF.Fluent.TextBlockDescriptor valueDescriptor = QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.AlignmentExtensions.AlignRight(r.RelativeItem(1f)), val), 7.6f);
                    if (bold)
                    {
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold<QuestPDF.Fluent.TextBlockDescriptor>(valueDescriptor);
                    }
                    if (color != null)
                    {
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(valueDescriptor, color);
                    }
                });
            }

            /// <summary>
            /// Splits the band into two equal halves: the label at 8.5 pt on the left and the
            /// amount at 9.8 pt on the right, both bold in netFg. The amount uses N0 formatting
            /// followed by the configured currency.
            /// </summary>
            internal void RenderNetToPay(QuestPDF.Fluent.RowDescriptor r)
            {
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(r.RelativeItem(1f), this.owner.model.T("NET À PAYER TTC :"))), 8.5f), this.netFg);
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.AlignmentExtensions.AlignRight(r.RelativeItem(1f)), string.Format("{0:N0} {1}", this.netToPay, Mon_Gestionnaire_Pro.Common.AppConfig.Currency))), 9.8f), this.netFg);
            }
        }

        /// <summary>
        /// Single-field holder for a row background color. LayoutKind.Auto lets the runtime choose
        /// the field layout.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout
        (
            global::System.Runtime.InteropServices.LayoutKind.Auto
        )]
        private struct RowBackgroundCapture
        {
            public global::QuestPDF.Infrastructure.Color bg;
        }

        /// <summary>
        /// Holds one column descriptor for totals content.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout
        (
            global::System.Runtime.InteropServices.LayoutKind.Auto
        )]
        private struct TotalsColumnCapture
        {
            public global::QuestPDF.Fluent.ColumnDescriptor tot;
        }

        /// <summary>
        /// Holds the background color of a table head.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout
        (
            global::System.Runtime.InteropServices.LayoutKind.Auto
        )]
        private struct TableHeadBackgroundCapture
        {
            public global::QuestPDF.Infrastructure.Color headBg;
        }

        /// <summary>
        /// Holds the column descriptor of a totals cascade, with the same shape as
        /// TotalsColumnCapture.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout
        (
            global::System.Runtime.InteropServices.LayoutKind.Auto
        )]
        private struct TotalsCascadeCapture
        {
            public global::QuestPDF.Fluent.ColumnDescriptor tot;
        }

        /// <summary>
        /// Holds the column descriptor of an information column.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout
        (
            global::System.Runtime.InteropServices.LayoutKind.Auto
        )]
        private struct InfoColumnCapture
        {
            public global::QuestPDF.Fluent.ColumnDescriptor info;
        }

        /// <summary>
        /// Holds a table header cell descriptor, the type WriteVatHeaderCells takes.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout
        (
            global::System.Runtime.InteropServices.LayoutKind.Auto
        )]
        private struct HeaderCellsCapture
        {
            public global::QuestPDF.Fluent.TableCellDescriptor h;
        }

        /// <summary>
        /// Holds the table descriptor of a totals table.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout
        (
            global::System.Runtime.InteropServices.LayoutKind.Auto
        )]
        private struct TotalsTableCapture
        {
            public global::QuestPDF.Fluent.TableDescriptor totTable;
        }

        /// <summary>
        /// Holds a table descriptor.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout
        (
            global::System.Runtime.InteropServices.LayoutKind.Auto
        )]
        private struct TableCapture
        {
            public global::QuestPDF.Fluent.TableDescriptor table;
        }

        /// <summary>
        /// Holds a header background color.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout
        (
            global::System.Runtime.InteropServices.LayoutKind.Auto
        )]
        private struct HeaderBackgroundCapture
        {
            public global::QuestPDF.Infrastructure.Color hBg;
        }
    }
}
