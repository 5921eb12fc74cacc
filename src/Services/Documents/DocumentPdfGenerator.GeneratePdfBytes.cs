/*
 * Builds invoice and quote PDFs in memory with QuestPDF and can also save and open them.
 * GeneratePdfBytes reads the model and its Settings, defines one page with an optional header from
 * BuildHeader, a footer from BuildFooter and a content column, then returns the rendered bytes;
 * GenerateAndOpenPdf writes those bytes to a timestamped file and launches a viewer. The body
 * takes one of three shapes chosen by IsInterventionMirror and IsPhotoCovering, and each shape
 * includes a call to BuildTable, which draws the info boxes, the line table and the totals.
 * AddInfoItem renders the device sheet's label and value pairs. The isA5 flag, computed once, is
 * passed into the helpers to shrink widths and font sizes.
 */
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using Mon_Gestionnaire_Pro.Services;
using QRCoder;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Documents
{
    /// <summary>
    /// Generates PDF documents for invoices and quotes.
    /// </summary>
    public static partial class DocumentPdfGenerator
    {
        /// <summary>
        /// Returns the finished PDF as a byte array without touching the file system;
        /// GenerateAndOpenPdf is the member here that persists it.
        /// </summary>
        public static byte[] GeneratePdfBytes(DocumentModel model)
        {
            var c = model.Settings;
            float baseFontSize = (float)c.BaseFontSize;
            // Only the exact string A5 selects the compact layout; any other value, including null
            // or a lowercase a5, gets the larger widths, margins and font sizes.
            bool isA5 = c.PaperFormat == "A5";

            // A blank PrimaryColor falls back to a near-black accent, so Color.FromHex always
            // receives a value.
            var accentHex = string.IsNullOrWhiteSpace(c.PrimaryColor) ? "#0A0A0A" : c.PrimaryColor;
            var accent = Color.FromHex(accentHex);
            // Very light fill reused for the empty signature boxes and the amount-in-words box,
            // and passed into BuildTable.
            var headerBg = Color.FromHex("#FCFCFC");
            // Document number, embedded in the QR code text of the intervention layout.
            var doc = model.Number;

            var pdfDoc = QuestPDF.Fluent.Document.Create(container =>
            {
                // A single page definition is declared; QuestPDF repeats its header and footer on
                // every page the content flows onto.
                container.Page(page =>
                {
                    // Default text style
                    page.DefaultTextStyle(x => x
                        .FontSize(10)
                        .FontColor(Colors.Black)
                        .FontFamily(Fonts.Verdana));

                    // Set the default header only if user wants it
                    if (c.ShowCompanyHeaderOnPdf)
                    {
                        page.Header().Element(h => BuildHeader(h, model, accent));
                    }

                    // Footer
                    page.Footer().Element(f => BuildFooter(f, model, accent));
                    
                    // Content area
                    page.Content().Element(bg => bg.Column(content =>
                    {
                        // Optional watermark
                        if (c.WatermarkEnabled && !string.IsNullOrWhiteSpace(c.WatermarkText))
                        {
                            // The watermark is an ordinary first item of the content column, not
                            // an overlay, so it takes vertical space above the body; it is drawn
                            // only when enabled and its text is non-blank.
                            content.Item().Text(text =>
                            {
                                // The text is placed in a 450-point wide element before it is
                                // rotated by -45 degrees, which bounds how long a watermark line
                                // can run.
                                text.Element().Width(450).Rotate(-45).AlignCenter().Text(c.WatermarkText)
                                .FontSize(55)
                                .ExtraBold()
                                .FontColor(Colors.Grey.Lighten3);
                            });
                        }

                        // Horizontal padding uses the configured margin when it is positive; zero
                        // or negative falls back to 12 points on A5 or 15 otherwise. Example:
                        // MarginLeft 0 on a non-A5 page gives 15, and MarginLeft 20 gives 20 on
                        // either format.
                        content.Item().PaddingLeft(c.MarginLeft > 0 ? (float)c.MarginLeft : (isA5 ? 12 : 15))
                                .PaddingRight(c.MarginRight > 0 ? (float)c.MarginRight : (isA5 ? 12 : 15))
                                .Column(main =>
                        {
                            // Device sheet and QR code
                            if (model.IsInterventionMirror && !model.IsPhotoCovering)
                            {
                                // Intervention layout: a row whose left part holds the device
                                // sheet and the line table, and whose right part is a fixed
                                // 100-point square for the QR code. Photo-covering documents never
                                // take this branch, even when they mirror an intervention.
                                main.Item().Element(d =>
                                {
                                    d.Row(row =>
                                    {
                                        row.RelativeItem(1).Column(col =>
                                        {
                                            // Bordered grey box holding the device title and the
                                            // two columns of device details.
                                            col.Item().PaddingTop(8).PaddingBottom(4).Border(1).BorderColor(Colors.Grey.Lighten2).Background(Colors.Grey.Lighten5).Padding(10).Column(devCol =>
                                            {
                                                devCol.Item().Text(model.T("FICHE TECHNIQUE DU MATÉRIEL / APPAREIL")).FontSize(8).Bold().FontColor(accent);
                                                devCol.Item().PaddingTop(2).Text($"{model.T("Appareil :")} {model.DeviceModel ?? "—"}").FontSize(9.5f).Bold();
                                                // The identifiers column gets a 1.2 share and the
                                                // status column a 1 share, so the identifiers take
                                                // 1.2 of 2.2, about 55 percent of the box width.
                                                devCol.Item().PaddingTop(8).Row(row2 =>
                                                {
                                                    // Left Column: Identifiers
                                                    row2.RelativeItem(1.2f).Column(col2 =>
                                                    {
                                                        // Each optional field is emitted only when it is
                                                        // non-blank, so missing data leaves no empty label
                                                        // rows.
                                                        if (!string.IsNullOrWhiteSpace(model.DeviceBrand)) AddInfoItem(col2.Item(), model.T("Marque"), model.DeviceBrand, isA5);
                                                        
                                                        // IMEI 1 always appears. It shows DeviceImei, or
                                                        // DeviceImei2 when only the second is set, or a dash
                                                        // when neither is. Example: with only DeviceImei2
                                                        // set, that value prints under IMEI 1 and no IMEI 2
                                                        // row follows.
                                                        string imeiVal = !string.IsNullOrWhiteSpace(model.DeviceImei) ? model.DeviceImei! : (!string.IsNullOrWhiteSpace(model.DeviceImei2) ? model.DeviceImei2! : "—");
                                                        AddInfoItem(col2.Item(), model.T("IMEI 1"), imeiVal, isA5);
                                                        
                                                        // The second IMEI row is added only when both values
                                                        // exist, so a lone second IMEI is never printed
                                                        // twice.
                                                        if (!string.IsNullOrWhiteSpace(model.DeviceImei) && !string.IsNullOrWhiteSpace(model.DeviceImei2)) 
                                                            AddInfoItem(col2.Item(), model.T("IMEI 2"), model.DeviceImei2!, isA5);
                                                        
                                                        if (!string.IsNullOrWhiteSpace(model.DeviceSerialNumber)) 
                                                            AddInfoItem(col2.Item(), model.T("S/N Série"), model.DeviceSerialNumber!, isA5);
                                                        
                                                        if (!string.IsNullOrWhiteSpace(model.DevicePin)) 
                                                            AddInfoItem(col2.Item(), model.T("Code / PIN"), model.DevicePin!, isA5);
                                                    });

                                                    // Right Column: Status & Warranty
                                                    row2.RelativeItem(1).Column(col2 =>
                                                    {
                                                        // This column contains only optional rows, so it can
                                                        // be entirely empty while the left column still
                                                        // shows IMEI 1.
                                                        if (!string.IsNullOrWhiteSpace(model.DeviceColor)) AddInfoItem(col2.Item(), model.T("Couleur"), model.DeviceColor, isA5);
                                                        if (!string.IsNullOrWhiteSpace(model.DeviceCapacity)) AddInfoItem(col2.Item(), model.T("Stockage"), model.DeviceCapacity, isA5);
                                                        if (!string.IsNullOrWhiteSpace(model.DevicePurchaseDate)) AddInfoItem(col2.Item(), model.T("Ach./Entrée"), model.DevicePurchaseDate, isA5);
                                                        if (!string.IsNullOrWhiteSpace(model.DeviceConditionState)) AddInfoItem(col2.Item(), model.T("État"), model.DeviceConditionState, isA5);
                                                        if (!string.IsNullOrWhiteSpace(model.DeviceOriginalAccessories)) AddInfoItem(col2.Item(), model.T("Accessoires"), model.DeviceOriginalAccessories, isA5);
                                                        if (!string.IsNullOrWhiteSpace(model.DeviceWarrantyStatus)) AddInfoItem(col2.Item(), model.T("Garantie"), model.DeviceWarrantyStatus, isA5);
                                                    });
                                                });
                                            });
                                            // The table sits under the device sheet inside the
                                            // left column, so in this layout it is narrowed by the
                                            // 100-point QR column.
                                            col.Item().PaddingTop(4).Element(c => BuildTable(c, model, accent, headerBg, isA5));
                                        });
                                        
                                        // QR code referencing the document
                                        string qrCodeText = $"ALRINOR-MON-GESTIONNAIRE-PRO\nType: Document View\nDocNum: {doc}\nCustomer: {model.CustomerName}";
                                        // The QR payload is plain text: a fixed tag, the document
                                        // number and the customer name, separated by newlines. A
                                        // null CustomerName leaves that last line with an empty
                                        // value, because interpolation turns null into an empty
                                        // string.
                                        try
                                        {
                                            using var generator = new QRCoder.QRCodeGenerator();
                                            // Error correction level Q keeps the code readable
                                            // with roughly a quarter of its modules damaged, at
                                            // the cost of a denser symbol.
                                            using var qrCodeData = generator.CreateQrCode(qrCodeText, QRCoder.QRCodeGenerator.ECCLevel.Q);
                                            using var qrCode = new QRCoder.PngByteQRCode(qrCodeData);
                                            // GetGraphic(10) draws 10 pixels per module. The PNG
                                            // is then scaled into the 100-point square, so this
                                            // number only sets the source resolution.
                                            byte[] qrBytes = qrCode.GetGraphic(10);
                                            // AspectRatio(1) keeps the slot square whatever height
                                            // the left column reaches.
                                            row.ConstantItem(100).AspectRatio(1).Element(qrC => qrC.Image(qrBytes));
                                        }
                                        catch
                                        {
                                            // Any failure while building the code is swallowed,
                                            // and a grey placeholder of the same 100-point square
                                            // takes its place, so the row layout is unchanged and
                                            // the PDF still renders.
                                            row.ConstantItem(100).AspectRatio(1).Element(qrC => qrC.Background(Colors.Grey.Lighten4).Border(1).BorderColor(Colors.Grey.Lighten3).AlignCenter().AlignMiddle().Text(model.T("QR Code")).FontSize(8).Light());
                                        }
                                    });
                                });
                            }
                            else
                            {
                                // Single document, no device mirroring
                                if (model.IsPhotoCovering)
                                {
                                    // Photo-covering banner; in this case neither the QR layout
                                    // nor the device sheet is drawn.
                                    main.Item().PaddingTop(5).PaddingBottom(2).Background(Colors.Blue.Lighten5).Border(1).BorderColor(Colors.Blue.Lighten3).Padding(8).Row(row =>
                                    {
                                        row.RelativeItem().Column(col =>
                                        {
                                            col.Item().Text(model.T("📸 LEVÉE D'INTERVENTION PHOTOGRAPHIQUE")).FontSize(9f).Bold().FontColor(Colors.Blue.Darken2);
                                            // The intervention number is NextInterventionId
                                            // appended to a fixed prefix. The capture time is the
                                            // clock at generation, not a stored value, so
                                            // regenerating the same document prints a different
                                            // time next to model.Date.
                                            col.Item().Text(model.T($"Intervention N° OR-2026-00{model.NextInterventionId} | Capturée le {model.Date} à {DateTime.Now:HH:mm}")).FontSize(8.2f).FontColor(Colors.Blue.Darken3);
                                        });
                                        // The completion badge is fixed text in a 60-point slot on
                                        // the right of the banner.
                                        row.ConstantItem(60).AlignRight().Text("TERMINÉ").FontSize(7.5f).ExtraBold().FontColor(Colors.Green.Darken1);
                                    });
                                }

                                // Technical Device Specifications block (if applicable on regular invoices)
                                if (!model.IsPhotoCovering && !string.IsNullOrWhiteSpace(model.DeviceModel))
                                {
                                    // This is the same device sheet as in the intervention layout,
                                    // but at full width and with equal shares for its two columns.
                                    // It appears only when DeviceModel is non-blank.
                                    main.Item().PaddingBottom(2).Background(Colors.Grey.Lighten5).Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(devCol =>
                                    {
                                        devCol.Item().Text(model.T("FICHE TECHNIQUE DU MATÉRIEL / APPAREIL")).FontSize(8).Bold().FontColor(accent);
                                        devCol.Item().PaddingTop(2).Text($"{model.T("Appareil :")} {model.DeviceModel ?? "—"}").FontSize(9.5f).Bold();
                                        devCol.Item().PaddingTop(8).Row(row =>
                                        {
                                            // Left Column: Identifiers
                                            row.RelativeItem(1).Column(col =>
                                            {
                                                if (!string.IsNullOrWhiteSpace(model.DeviceBrand)) AddInfoItem(col.Item(), model.T("Marque"), model.DeviceBrand, isA5);
                                                
                                                // This uses the same IMEI fallback as the
                                                // intervention sheet; both copies have to be kept in
                                                // step when either is changed.
                                                string imeiVal = !string.IsNullOrWhiteSpace(model.DeviceImei) ? model.DeviceImei! : (!string.IsNullOrWhiteSpace(model.DeviceImei2) ? model.DeviceImei2! : "—");
                                                AddInfoItem(col.Item(), model.T("IMEI 1"), imeiVal, isA5);
                                                
                                                if (!string.IsNullOrWhiteSpace(model.DeviceImei) && !string.IsNullOrWhiteSpace(model.DeviceImei2)) 
                                                    AddInfoItem(col.Item(), model.T("IMEI 2"), model.DeviceImei2!, isA5);
                                                
                                                if (!string.IsNullOrWhiteSpace(model.DeviceSerialNumber)) 
                                                    AddInfoItem(col.Item(), model.T("S/N Série"), model.DeviceSerialNumber!, isA5);
                                                
                                                if (!string.IsNullOrWhiteSpace(model.DevicePin)) 
                                                    AddInfoItem(col.Item(), model.T("Code / PIN"), model.DevicePin!, isA5);
                                            });

                                            // Right Column: Status & Warranty
                                            row.RelativeItem(1).Column(col =>
                                            {
                                                if (!string.IsNullOrWhiteSpace(model.DeviceColor)) AddInfoItem(col.Item(), model.T("Couleur"), model.DeviceColor, isA5);
                                                if (!string.IsNullOrWhiteSpace(model.DeviceCapacity)) AddInfoItem(col.Item(), model.T("Stockage"), model.DeviceCapacity, isA5);
                                                if (!string.IsNullOrWhiteSpace(model.DevicePurchaseDate)) AddInfoItem(col.Item(), model.T("Ach./Entrée"), model.DevicePurchaseDate, isA5);
                                                if (!string.IsNullOrWhiteSpace(model.DeviceConditionState)) AddInfoItem(col.Item(), model.T("État"), model.DeviceConditionState, isA5);
                                                if (!string.IsNullOrWhiteSpace(model.DeviceOriginalAccessories)) AddInfoItem(col.Item(), model.T("Accessoires"), model.DeviceOriginalAccessories, isA5);
                                                if (!string.IsNullOrWhiteSpace(model.DeviceWarrantyStatus)) AddInfoItem(col.Item(), model.T("Garantie"), model.DeviceWarrantyStatus, isA5);
                                            });
                                        });
                                    });
                                }

                                // In both the banner case and the plain case, the table spans the
                                // full padded width.
                                main.Item().Element(d => BuildTable(d, model, accent, headerBg, isA5));
                            }

                            // Signature blocks
                            if (c.ShowSignatures)
                            {
                                // Signatures follow the table in all three layouts, 20 points
                                // below it, and only when the setting is on.
                                main.Item().PaddingTop(20).Row(s =>
                                {
                                    // The row is split into two equal halves: the supplier on the
                                    // left and the customer aligned right.
                                    s.RelativeItem().Column(left =>
                                    {
                                        left.Item().Text(model.T("Signature et Cachet du Fournisseur")).FontSize(8).Bold().FontColor(accent);
                                        // Empty 55-point box left for a handwritten signature and
                                        // stamp.
                                        left.Item().PaddingTop(3).Height(55).Background(headerBg).Border(1).BorderColor(Colors.Grey.Lighten2);
                                        // A null SellerName falls back to a generic supplier
                                        // label. A null ManagerName leaves the text ending right
                                        // after the dash.
                                        left.Item().PaddingTop(5).Text(model.T($"{c.SellerName ?? "Fournisseur"} — {c.ManagerName ?? ""}")).FontSize(7.5f).Bold();
                                        if (!string.IsNullOrWhiteSpace(c.SellerTitle))
                                            left.Item().Text(model.T(c.SellerTitle)).FontSize(7).FontColor(Colors.Grey.Darken2);
                                    });
                                    s.RelativeItem().AlignRight().Column(right =>
                                    {
                                        right.Item().AlignRight().Text(model.T("Signature et Cachet du Client")).FontSize(8).Bold().FontColor(accent);
                                        right.Item().PaddingTop(3).Height(55).Background(headerBg).Border(1).BorderColor(Colors.Grey.Lighten2);
                                        // CustomerName is printed as it is here, unlike the
                                        // customer box in BuildTable, which substitutes a
                                        // cash-customer label when the name is blank.
                                        right.Item().PaddingTop(5).AlignRight().Text(model.CustomerName).FontSize(7.5f).Bold();
                                        // Only a CustomerType exactly equal to Entreprise gets the
                                        // authorised-representative caption; every other value,
                                        // null included, gets the plain client caption.
                                        right.Item().AlignRight().Text(model.T(model.CustomerType == "Entreprise" ? "Représentant autorisé" : "Client")).FontSize(7).FontColor(Colors.Grey.Darken2);
                                    });
                                });
                            }
                        });
                    }));
                });
            });

            // Renders the composed document into memory and returns the bytes.
            return pdfDoc.GeneratePdf();
        }

        /// <summary>
        /// Exports the model as PDF into the user's Downloads directory and opens it with the system's default viewer.
        /// </summary>
        public static void GenerateAndOpenPdf(DocumentModel model)
        {
            // The PDF is fully rendered before any directory or file is touched, so a layout
            // exception leaves nothing on disk.
            var bytes = GeneratePdfBytes(model);
            // The base folder comes from EnvironmentHelper, and every export goes into one fixed
            // subfolder beneath it.
            var downloadDir = Mon_Gestionnaire_Pro.Common.EnvironmentHelper.GetUserDownloadFolder();
            
            // Create absolute path into the native system's Downloads folder
            var targetDir = System.IO.Path.Combine(downloadDir, "MonGestionnairePro_Invoices");
            // CreateDirectory is reached only when the subfolder is missing, so the first export
            // creates it.
            if (!System.IO.Directory.Exists(targetDir))
            {
                System.IO.Directory.CreateDirectory(targetDir);
            }
            
            // The name is made of the type, the number and a local timestamp to the second. Two
            // exports of the same document within one second target the same path, and the later
            // write replaces the earlier file.
            string fileName = $"{model.DocumentType}_{model.Number}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            // Splitting on the platform's invalid file-name characters and rejoining with
            // underscores replaces each such character. Example: a DocumentType of Devis /
            // Proforma becomes Devis _ Proforma in the name.
            fileName = string.Join("_", fileName.Split(System.IO.Path.GetInvalidFileNameChars()));
            var path = System.IO.Path.Combine(targetDir, fileName);
            
            // WriteAllBytes creates the file or overwrites an existing one at that path.
            System.IO.File.WriteAllBytes(path, bytes);
            
            // Opening is best effort because the file is already saved. Every launch error is
            // caught, and the method returns normally either way.
            try
            {
                // Open with the system's default viewer
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                };
                // UseShellExecute set to true hands the path to the operating system shell, which
                // picks the default application for .pdf files.
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception)
            {
                // The quotes around the path keep any spaces in it as a single argument. If this
                // launch also fails, the exception is discarded silently.
                try
                {
                    // Fallback command for Linux / macOS systems
                    System.Diagnostics.Process.Start("xdg-open", $"\"{path}\"");
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes one label and value pair of the device sheet as two equal halves of a row. The
        /// label is bold grey with a trailing colon and the value is black; the text is 7.5 points
        /// on A5 and 8 otherwise.
        /// </summary>
        private static void AddInfoItem(IContainer item, string label, string value, bool isA5)
        {
            // A vertical padding of 1 point keeps consecutive pairs tight while still separating
            // them.
            item.PaddingVertical(1).Row(r =>
            {
                r.RelativeItem().Text(label + " :").FontSize(isA5 ? 7.5f : 8).FontColor(Colors.Grey.Darken2).Bold();
                r.RelativeItem().Text(value).FontSize(isA5 ? 7.5f : 8).FontColor(Colors.Black);
            });
        }


        /// <summary>
        /// Page footer of the device sheet: a rule in the accent colour, the shop's contact line
        /// and the page number.
        /// </summary>
        private static void BuildFooter(IContainer f, DocumentModel model, Color accent)
        {
            var c = model.Settings;
            f.Column(col =>
            {
                // A thin rule in the accent colour separates the footer from the body.
                col.Item().LineHorizontal(0.8f).LineColor(accent);
                col.Item().PaddingTop(3).Row(r =>
                {
                    // Shop name, phone and email are joined by dashes unconditionally, so a
                    // missing value leaves an empty segment between two dashes.
                    r.RelativeItem().Text($"{c.ShopName} — {c.Phone} — {c.Email}").FontSize(6.8f).FontColor(Colors.Grey.Darken2);
                    // AutoItem sizes the page counter to its text, and the contact line takes the
                    // remaining width.
                    r.AutoItem().Text(text =>
                    {
                        text.DefaultTextStyle(x => x.FontSize(6.8f).FontColor(Colors.Grey.Darken2));
                        text.Span(model.T("Page "));
                        // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in
                        // at layout time, giving for example Page 2 / 3.
                        text.CurrentPageNumber();
                        text.Span(" / ");
                        text.TotalPages();
                    });
                });
            });
        }

        /// <summary>
        /// Builds the header repeated on each page: an optional RCCM line, a logo or fallback box
        /// next to the shop identity column, then the separator lines.
        /// </summary>
        private static void BuildHeader(IContainer h, DocumentModel model, Color accent)
        {
            var c = model.Settings;
            h.Column(col =>
            {
                // When RCCM is enabled and non-blank it appears in exactly one place: top right
                // above the identity row when ShowRccmOnlyFooter is false, or at the end of the
                // identity column below when it is true.
                if (c.ShowRccm && !string.IsNullOrWhiteSpace(c.Rccm) && !c.ShowRccmOnlyFooter)
                {
                    col.Item().AlignRight().Text(model.T("RCCM : {0}", c.Rccm)).FontSize(6.5f).SemiBold().FontColor(Colors.Grey.Darken2);
                }

                col.Item().Row(row =>
                {
                    // Chosen Company Logo
                    if (c.Logo != null && c.ShowLogoOnPdf)
                    {
                        // The logo image is placed in a fixed 95-point slot, 12 points of which
                        // are right padding.
                        row.ConstantItem(95).PaddingRight(12).Image(c.Logo);
                    }
                    else
                    {
                        // Without a logo, or when the logo is hidden, a 48-point square box with
                        // fixed initials holds the same spot.
                        row.ConstantItem(48).AspectRatio(1).PaddingRight(12).Background(Colors.White).Border(1).BorderColor(Colors.Black).AlignCenter().AlignMiddle().Text("MG").FontSize(18).ExtraBold().FontColor(Colors.Black);
                    }

                    row.RelativeItem().Column(info =>
                    {
                        info.Item().Text(c.ShopName).FontSize(13.2f).ExtraBold().FontColor(Colors.Black);
                        if (!string.IsNullOrWhiteSpace(c.Slogan))
                            info.Item().Text(c.Slogan).FontSize(7.2f).Italic().FontColor(Colors.Grey.Darken2);

                        // Address, city and country are joined by commas regardless of content, so
                        // blank parts leave bare commas.
                        info.Item().PaddingTop(1).Text($"{c.Address}, {c.City}, {c.Country}").FontSize(6.8f).FontColor(Colors.Grey.Darken3);
                        info.Item().Text(model.T("Tél : {0} | Email : {1}", c.Phone, c.Email)).FontSize(6.8f).FontColor(Colors.Grey.Darken3);

                        if (!string.IsNullOrWhiteSpace(c.Ncc))
                        {
                            info.Item().Text(model.T("NCC : {0}", c.Ncc)).FontSize(7).Bold().FontColor(Colors.Black);
                        }

                        if (c.ShowRccm && !string.IsNullOrWhiteSpace(c.Rccm) && c.ShowRccmOnlyFooter)
                        {
                            info.Item().Text(model.T("RCCM : {0}", c.Rccm)).FontSize(6.8f).FontColor(Colors.Grey.Darken3);
                        }
                    });
                });

                // With separators enabled, a thick accent line is followed by a fine grey one.
                // Otherwise a single black line of the same thickness is drawn, so the header
                // always ends with a rule.
                if (c.DisplayLineSeparators)
                {
                    col.Item().PaddingTop(4).LineHorizontal(1.2f).LineColor(accent);
                    col.Item().PaddingTop(1).LineHorizontal(0.3f).LineColor(Colors.Grey.Lighten2);
                }
                else
                {
                    col.Item().PaddingTop(4).LineHorizontal(1.2f).LineColor(Colors.Black);
                }
            });
        }

        /// <summary>
        /// Draws everything below the device area in one column: three info boxes, the line table
        /// and the totals row. MinimalBox lets the block take only the height it needs.
        /// </summary>
        private static void BuildTable(IContainer t, DocumentModel model, Color accent, Color headerBg, bool isA5)
        {
            // Customer and payment text sizes are offsets from this base. Example: a BaseFontSize
            // of 9 gives a 10.2-point customer name and 8.4-point address lines.
            float baseFontSize = (float)model.Settings.BaseFontSize;
            t.MinimalBox().Column(col =>
            {
                // The boxes share the width 1:2:2 with two 10-point gaps. Example: in 500 points
                // of width, 480 are shared out as 96, 192 and 192.
                col.Item().Row(row =>
                {
                    // Left Info Box: Doc Number & Dates
                    row.RelativeItem(1).Border(0.8f).BorderColor(accent).Background(Colors.White).Padding(7).Column(info =>
                        {
                            info.Item().Text(model.T("INFORMATIONS DOCUMENT")).FontSize(7).Bold().FontColor(accent).LetterSpacing(0.04f);
                            info.Item().PaddingTop(2).Text(model.T("Numéro : ")).FontSize(9.5f).Bold().FontColor(Colors.Black);
                            info.Item().PaddingRight(2).Text(model.Number).FontSize(10.2f).Bold().FontColor(accent).LetterSpacing(0.02f);
                            // DefaultTextStyle on the item styles the document type name without
                            // chaining style calls onto the Text.
                            info.Item().PaddingTop(1).DefaultTextStyle(x => x.FontSize(8.8f).FontColor(Colors.Grey.Darken2).SemiBold()).Text(model.DocumentTypeDisplayName);
                            
                            // Quote reference on documents other than quotes
                            if (model.DocumentType != "Devis / Proforma" && !string.IsNullOrWhiteSpace(model.OrderReference) && model.OrderReference != "BON DE COMMANDE / LIVRAISON")
                            {
                                // Shown only on non-quote documents with a non-blank
                                // OrderReference that is not the placeholder label. The same
                                // reference is listed again in the conditions box.
                                info.Item().PaddingTop(1).Text(model.T("Réf. Devis : {0}", model.OrderReference)).FontSize(7.2f).Bold().FontColor(accent);
                            }
                            
                            info.Item().PaddingTop(2).Text(model.T("Date d'émission : ")).FontSize(8).Bold().FontColor(Colors.Grey.Darken2);
                            // In .NET custom date formats the slash is the current culture's date
                            // separator, so the separator printed here follows the culture.
                            info.Item().PaddingRight(2).Text(model.Date.ToString("dd/MM/yyyy")).FontSize(9.2f).SemiBold().FontColor(Colors.Black);
                            info.Item().Text(model.T("Validité : ")).FontSize(8).Bold().FontColor(Colors.Grey.Darken2);
                            info.Item().PaddingRight(2).Text(model.Validity).FontSize(8.8f).SemiBold().FontColor(Colors.Black);
                            // The due date is optional and shown only when non-blank; Validity
                            // above is printed unconditionally.
                            if (!string.IsNullOrWhiteSpace(model.DueDate))
                            {
                                info.Item().Text(model.T("Échéance : ")).FontSize(7).Bold().FontColor(Colors.Grey.Darken2);
                                info.Item().Text(model.DueDate).FontSize(8).SemiBold().FontColor(Colors.Black);
                            }
                        });
                        
                        row.ConstantItem(10);

                        // Right Info Box: Customer Info
                        row.RelativeItem(2).Border(0.8f).BorderColor(accent).Background(Colors.White).Padding(7).Column(cc =>
                        {
                            cc.Item().Text(model.T("IDENTIFICATION DU CLIENT")).FontSize(7).Bold().FontColor(accent).LetterSpacing(0.04f);
                            // A blank CustomerName prints a cash-customer label instead.
                            cc.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(model.CustomerName) ? model.T("Client comptant") : model.CustomerName).FontSize(baseFontSize + 1.2f).Bold().FontColor(Colors.Black);
                            if (!string.IsNullOrWhiteSpace(model.CustomerAddress)) cc.Item().Text(model.CustomerAddress).FontSize(baseFontSize - 0.6f).FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(model.CustomerPhone)) cc.Item().Text(model.T("Tél : {0}", model.CustomerPhone)).FontSize(baseFontSize - 0.6f).FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(model.CustomerEmail)) cc.Item().Text(model.T("Email : {0}", model.CustomerEmail)).FontSize(baseFontSize - 0.6f).FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(model.CustomerNcc)) cc.Item().Text(model.T("NCC Client : {0}", model.CustomerNcc)).FontSize(baseFontSize - 0.7f).Bold().FontColor(Colors.Black);
                            if (!string.IsNullOrWhiteSpace(model.CustomerRccm)) cc.Item().Text(model.T("RCCM : {0}", model.CustomerRccm)).FontSize(baseFontSize - 0.8f).FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(model.CustomerRegimeImposition)) cc.Item().Text(model.T("Régime d'imposition : {0}", model.CustomerRegimeImposition)).FontSize(baseFontSize - 0.8f).FontColor(Colors.Grey.Darken3);
                        });
                        
                        row.ConstantItem(10);

                        // Payment & Delivery Rules Box
                        row.RelativeItem(2).Border(0.8f).BorderColor(accent).Background(Colors.White).Padding(7).Column(cs =>
                        {
                            cs.Item().Text(model.T("CONDITIONS COMMERCIALES & LIVRAISON")).FontSize(7).Bold().FontColor(accent).LetterSpacing(0.04f);
                            cs.Item().PaddingTop(2).Text(model.T("Mode : {0}", model.T(model.ModePaiement))).FontSize(baseFontSize - 0.4f).SemiBold().FontColor(Colors.Black);
                            // Payment conditions are controlled by a setting, while delivery
                            // conditions below depend only on being non-blank.
                            if (model.Settings.ShowPaymentConditions)
                            {
                                cs.Item().Text(model.T("Conditions : {0}", model.T(model.ConditionsPaiement))).FontSize(baseFontSize - 0.6f).FontColor(Colors.Grey.Darken3);
                            }
                            if (!string.IsNullOrWhiteSpace(model.ConditionsLivraison))
                                cs.Item().Text(model.T("Livraison : {0}", model.T(model.ConditionsLivraison))).FontSize(baseFontSize - 0.5f).SemiBold().FontColor(Colors.Black);
                            
                            // Unlike the quote reference line in the first box, this line shows
                            // OrderReference whenever it is non-blank, including the placeholder
                            // value and on quotes.
                            if (!string.IsNullOrWhiteSpace(model.OrderReference)) cs.Item().Text(model.T("Réf. commande : {0}", model.OrderReference)).FontSize(baseFontSize - 0.6f).FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(model.DeliveryNoteReference)) cs.Item().Text(model.T("Réf. BL : {0}", model.DeliveryNoteReference)).FontSize(baseFontSize - 0.6f).FontColor(Colors.Grey.Darken3);
                        });
                });

                col.Item().PaddingTop(8).Table(table =>
                {
                    // Configure columns according to the settings and paper format
                    table.ColumnsDefinition(cols =>
                    {
                        // Columns, header cells and row cells are added under the same four flags
                        // and in the same order. QuestPDF fills cells left to right, so a flag
                        // checked in one place but not the others would shift every later cell
                        // into the wrong column. With all flags on there are 8 columns; with none,
                        // 4.
                        if (model.Settings.ShowReference)
                        {
                            cols.ConstantColumn(isA5 ? 46 : 62); // Reference
                        }
                        // Designation is the only relative column and absorbs all the width left
                        // after the fixed ones.
                        cols.RelativeColumn(3.2f);                        // Designation
                        if (model.Settings.ShowUnit)
                        {
                            cols.ConstantColumn(34);             // Unit
                        }
                        cols.ConstantColumn(32);                          // Quantity
                        cols.ConstantColumn(isA5 ? 54 : 68);              // Unit Price HT
                        if (model.Settings.ShowDiscount)
                        {
                            cols.ConstantColumn(isA5 ? 44 : 52);             // Discount (Remise)
                        }
                        if (model.Settings.ShowVatRate)
                        {
                            cols.ConstantColumn(36);                          // VAT Rate
                        }
                        cols.ConstantColumn(isA5 ? 62 : 78);              // Total HT
                    });

                    // Header row; economic printing uses a light grey background
                    table.Header(h =>
                    {
                            // Economic printing swaps the accent header for light grey with black
                            // text. Otherwise the text colour is picked by ColorContrastHelper
                            // from PrimaryColor.
                            var hBg = model.Settings.EconomicPrinting ? Colors.Grey.Lighten3 : accent;
                            var headerTextColor = model.Settings.EconomicPrinting 
                                ? Colors.Black 
                                : (ColorContrastHelper.ShouldUseWhiteText(model.Settings.PrimaryColor) ? Colors.White : Colors.Black);
                            if (model.Settings.ShowReference)
                            {
                                h.Cell().Background(hBg).Padding(3.4f).Text(model.T("RÉF.")).FontSize(7.2f).Bold().FontColor(headerTextColor);
                            }
                            h.Cell().Background(hBg).Padding(3.4f).Text(model.T("DÉSIGNATION / ARTICLE")).FontSize(7.2f).Bold().FontColor(headerTextColor);
                            if (model.Settings.ShowUnit)
                            {
                                h.Cell().Background(hBg).Padding(3.4f).AlignCenter().Text(model.T("UNITÉ")).FontSize(7.2f).Bold().FontColor(headerTextColor);
                            }
                            h.Cell().Background(hBg).Padding(3.4f).AlignCenter().Text(model.T("QTÉ")).FontSize(7.2f).Bold().FontColor(headerTextColor);
                            h.Cell().Background(hBg).Padding(3.4f).AlignRight().Text(model.T("P.U HT")).FontSize(7.2f).Bold().FontColor(headerTextColor);
                            if (model.Settings.ShowDiscount)
                            {
                                h.Cell().Background(hBg).Padding(3.4f).AlignRight().Text(model.T("REMISE")).FontSize(7.2f).Bold().FontColor(headerTextColor);
                            }
                            if (model.Settings.ShowVatRate)
                            {
                                h.Cell().Background(hBg).Padding(3.4f).AlignCenter().Text(model.T("TVA")).FontSize(7.2f).Bold().FontColor(headerTextColor);
                            }
                            h.Cell().Background(hBg).Padding(3.4f).AlignRight().Text(model.T("MONTANT HT")).FontSize(7.2f).Bold().FontColor(headerTextColor);
                    });

                    // Document lines with alternating row striping
                    for (int i = 0; i < model.Lines.Count; i++)
                    {
                        var l = model.Lines[i];
                        // Odd indexes are striped: the first item is white, the second light grey,
                        // the third white again. Economic printing makes every row white.
                        var rBg = !model.Settings.EconomicPrinting && i % 2 == 1 ? Colors.Grey.Lighten5 : Colors.White;

                        if (model.Settings.ShowReference)
                        {
                            // A blank reference prints a dash so the cell is never empty.
                            table.Cell().Background(rBg).Padding(3.2f).Text(string.IsNullOrWhiteSpace(l.Reference) ? "—" : l.Reference).FontSize(7.2f).FontColor(Colors.Grey.Darken2);
                        }

                        table.Cell().Background(rBg).Padding(3.2f).Column(c =>
                        {
                            c.Item().Text(l.Designation).FontSize(7.7f).SemiBold().FontColor(Colors.Black);
                        });

                        if (model.Settings.ShowUnit)
                        {
                            table.Cell().Background(rBg).Padding(3.2f).AlignCenter().Text(l.Unite).FontSize(7.3f);
                        }

                        // Quantity goes through Qty.Format. The prices and totals use N0, which
                        // rounds to whole numbers and adds the culture's group separator.
                        table.Cell().Background(rBg).Padding(3.2f).AlignCenter().Text(Qty.Format(l.Quantite)).FontSize(baseFontSize - 0.5f).Bold();
                        table.Cell().Background(rBg).Padding(3.2f).AlignRight().Text($"{l.PrixUnitaireHT:N0}").FontSize(baseFontSize - 0.6f);

                        if (model.Settings.ShowDiscount)
                        {
                            // A positive discount is shown as a negative amount in orange; zero or
                            // a negative value shows a grey dash.
                            table.Cell().Background(rBg).Padding(3.2f).AlignRight().Text(l.Remise > 0 ? $"-{l.Remise:N0}" : "—").FontSize(7.3f).FontColor(l.Remise > 0 ? Colors.Orange.Darken2 : Colors.Grey.Darken1);
                        }

                        if (model.Settings.ShowVatRate)
                        {
                            // The 0.# format drops a zero decimal: 18 prints as 18% and 5.5 as
                            // 5.5%, with the culture's decimal separator.
                            table.Cell().Background(rBg).Padding(3.2f).AlignCenter().Text($"{l.TauxTva:0.#}%").FontSize(7.2f).FontColor(Colors.Grey.Darken2);
                        }

                        // The line's TotalHT is read from the model, not recomputed here from
                        // quantity, price and discount.
                        table.Cell().Background(rBg).Padding(3.2f).AlignRight().Text($"{l.TotalHT:N0}").FontSize(baseFontSize - 0.5f).SemiBold();
                    }
                });

                // Summary and totals
                col.Item().PaddingTop(10).Row(row =>
                {
                    // The left part, with a 2.7 share, holds the VAT recap, the amount in words
                    // and the payment details. The right part, with a 2.5 share, holds the totals,
                    // after a 10-point gap.
                    row.RelativeItem(2.7f).Column(left =>
                    {
                        // VAT Breakdown "Récapitulatif de TVA"
                        if (model.VatBreakdown.Count > 0)
                        {
                            // The recap heading and table appear only when VatBreakdown has
                            // entries.
                            left.Item().Text(model.T("RÉCAPITULATIF DE TVA")).FontSize(7.2f).Bold().FontColor(accent);
                            left.Item().PaddingTop(2).Table(vt =>
                            {
                                vt.ColumnsDefinition(cols => { cols.RelativeColumn(2); cols.RelativeColumn(2.5f); cols.RelativeColumn(2.5f); });
                                vt.Header(h =>
                                {
                                    h.Cell().Border(0.4f).BorderColor(Colors.Grey.Lighten2).Padding(2.5f).Text(model.T("Taux TVA")).FontSize(6.8f).Bold();
                                    h.Cell().Border(0.4f).BorderColor(Colors.Grey.Lighten2).Padding(2.5f).AlignRight().Text(model.T("Montant HT")).FontSize(6.8f).Bold();
                                    h.Cell().Border(0.4f).BorderColor(Colors.Grey.Lighten2).Padding(2.5f).AlignRight().Text(model.T("Montant TVA")).FontSize(6.8f).Bold();
                                });
                                // One row per breakdown entry, giving the rate, the base and the
                                // tax, with the app currency appended to both amounts.
                                foreach (var v in model.VatBreakdown)
                                {
                                    vt.Cell().Border(0.4f).BorderColor(Colors.Grey.Lighten2).Padding(2.5f).Text($"{v.Taux:0.#}%").FontSize(6.8f);
                                    vt.Cell().Border(0.4f).BorderColor(Colors.Grey.Lighten2).Padding(2.5f).AlignRight().Text($"{v.BaseHT:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}").FontSize(6.8f);
                                    vt.Cell().Border(0.4f).BorderColor(Colors.Grey.Lighten2).Padding(2.5f).AlignRight().Text($"{v.MontantTva:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}").FontSize(6.8f);
                                }
                            });
                        }

                        // Optional amount in words
                        if (model.Settings.ShowAmountInWords && !string.IsNullOrWhiteSpace(model.AmountInWordsText))
                        {
                            // The amount in words needs both the setting and non-blank text.
                            left.Item().PaddingTop(6).Border(0.6f).BorderColor(Colors.Grey.Lighten1).Background(headerBg).Padding(6)
                                .Text(model.AmountInWordsText).FontSize(7.6f).Bold().Italic().FontColor(Colors.Black);
                        }

                        // Payment details (bank / mobile), depending on settings
                        if ((model.DocumentType == "Facture" && model.Settings.ShowPaymentDetailsOnInvoices) ||
                            (model.DocumentType == "Devis / Proforma" && model.Settings.ShowPaymentDetailsOnQuotes))
                        {
                            // Payment details are reachable only for Facture with the invoice
                            // setting, or Devis / Proforma with the quote setting; other document
                            // types never show them. Within that check, each detail appears only
                            // when non-blank.
                            if (!string.IsNullOrWhiteSpace(model.BankDetails))
                            {
                                left.Item().PaddingTop(5).Text(model.T("Coordonnées bancaires : {0}", model.BankDetails)).FontSize(6.8f).FontColor(Colors.Grey.Darken3);
                            }
                            if (!string.IsNullOrWhiteSpace(model.MobilePayment))
                            {
                                left.Item().PaddingTop(1).Text(model.T("Paiement Mobile : {0}", model.MobilePayment)).FontSize(6.8f).FontColor(Colors.Blue.Darken3);
                            }
                        }
                    });

                    // Vertical separation offset
                    row.ConstantItem(10);

                    // Right column: totals
                    row.RelativeItem(2.5f).Border(0.8f).BorderColor(accent).Background(Colors.White).Padding(7).Column(sum =>
                    {
                        // The global discount line is display only. Its amount is derived here
                        // from MontantHT and MontantTVA, while the totals below come from TotalHT,
                        // TotalTVA and NetAPayer as the model provides them.
                        if (model.DiscountGlobalEnabled)
                        {
                            decimal ht = model.MontantHT;
                            decimal tva = model.MontantTVA;
                            decimal remHt = 0;
                            decimal remTva = 0;

                            // Only the exact value Percentage takes the same rate off both HT and
                            // VAT; any other type is treated as a fixed amount. Example: HT
                            // 100000, VAT 18000 and a value of 10 give 10000 plus 1800, shown as -
                            // 11800.
                            if (model.DiscountGlobalType == "Percentage")
                            {
                                remHt = ht * (model.DiscountGlobalValue / 100m);
                                remTva = tva * (model.DiscountGlobalValue / 100m);
                            }
                            else
                            {
                                // A fixed amount is split between VAT and HT in proportion to the
                                // VAT's share of the tax-inclusive total. Example: 11800 off HT
                                // 100000 and VAT 18000 gives a VAT part of 11800 × 18000 / 118000
                                // = 1800 and an HT part of 10000.
                                decimal ttc = ht + tva;
                                // When HT plus VAT is zero or less, both parts stay 0, which also
                                // avoids a division by zero, and the line shows - 0.
                                if (ttc > 0)
                                {
                                    remTva = model.DiscountGlobalValue * (tva / ttc);
                                    remHt = model.DiscountGlobalValue - remTva;
                                }
                            }

                            sum.Item().Row(r =>
                            {
                                r.RelativeItem().Text(model.T("Remise Globale :")).FontSize(7).FontColor(Colors.Grey.Darken1);
                                r.RelativeItem().AlignRight().Text($"- {remHt + remTva:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}").FontSize(7).SemiBold().FontColor(Colors.Red.Darken1);
                            });
                        }
                        sum.Item().Row(r =>
                        {
                            r.RelativeItem().Text(model.T("Total HT :")).FontSize(7.3f).FontColor(Colors.Black);
                            r.RelativeItem().AlignRight().Text($"{model.TotalHT:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}").FontSize(7.3f).SemiBold();
                        });
                        sum.Item().Row(r =>
                        {
                            r.RelativeItem().Text(model.T("Total TVA :")).FontSize(7.3f).FontColor(Colors.Black);
                            r.RelativeItem().AlignRight().Text($"{model.TotalTVA:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}").FontSize(7.3f).SemiBold();
                        });

                        // The stamp breakdown prints TimbreTPS and TimbreTVQ as given. The
                        // percentages in the labels are fixed text and play no part in any
                        // calculation here.
                        if (model.HasTimbre)
                        {
                            sum.Item().PaddingTop(3).Text(model.T("DÉCOMPOSITION TIMBRE FISCAL (TPS / TVQ)")).FontSize(6.5f).Bold().FontColor(accent);
                            sum.Item().Row(r =>
                            {
                                r.RelativeItem().Text(model.T("  • TPS (5,00%) :")).FontSize(6.5f).FontColor(Colors.Grey.Darken2);
                                r.RelativeItem().AlignRight().Text($"{model.TimbreTPS:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}").FontSize(6.5f).SemiBold();
                            });
                            sum.Item().Row(r =>
                            {
                                r.RelativeItem().Text(model.T("  • TVQ (9,975%) :")).FontSize(6.5f).FontColor(Colors.Grey.Darken2);
                                r.RelativeItem().AlignRight().Text($"{model.TimbreTVQ:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}").FontSize(6.5f).SemiBold();
                            });
                        }

                        // A grey rule separates the tax lines from the net amount, which is the
                        // largest text in the box.
                        sum.Item().PaddingTop(5).LineHorizontal(0.8f).LineColor(Colors.Grey.Lighten2);
                        sum.Item().PaddingTop(3).Row(r =>
                        {
                            r.RelativeItem().Text(model.T("NET A PAYER :")).FontSize(12.2f).ExtraBold().FontColor(Colors.Red.Darken3);
                            r.RelativeItem().AlignRight().Text($"{model.NetAPayer:N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}").FontSize(12.2f).ExtraBold().FontColor(Colors.Red.Darken3);
                        });
                    });
                });
            });
        }

    }
}
