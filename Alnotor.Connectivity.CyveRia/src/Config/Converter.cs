/*
 * Builds request Documents for the SSCC and code-details calls and flattens reply Documents into
 * plain strings, InvokeResult arguments and RowCollection rows. The builders set only the Header,
 * through the DocumentHeader constructor. The readers walk doc.Header.Content and treat a null at
 * any step of that path as no data. The code-details readers catch and log any exception, so the
 * caller gets a partly filled result instead of an exception. The SSCC readers return a default
 * string instead.
 */
using System;
using Alnotor.Connectivity.CyveRia.Model;
using Alnotor.Warehouse;
using Newtonsoft.Json;

namespace Alnotor.Connectivity.CyveRia.Config
{
    public class Converter
    {
        #region GetSSCC

        /// <summary>
        /// Only the Header is filled. The trailing true passed to the DocumentHeader constructor is
        /// the difference from SetCodeDetailDocument, which passes no sixth argument.
        /// </summary>
        public Document SetSSCCDocument(string warehouseId, string userId, string typePack, string docType,string guid)
        {
            Document doc = new Document() {
                Header = new DocumentHeader(warehouseId, userId, typePack, docType, guid, true)
            };

            return doc;
        }

        /// <summary>
        /// Returns the SSCC from the reply content. It returns an empty string, never null, when
        /// the document, header, content or SSCC is null, so callers must test for empty.
        /// </summary>
        public string GetSSCCDocument(Document doc)
        {
            string conv = "";

            if (doc != null)
            {
                DocumentHeader header = doc.Header;

                if (header != null && header.Content != null && header.Content.SSCC != null)
                {
                    conv = header.Content.SSCC;
                }
            }

            return conv;
        }

        /// <summary>
        /// Reads OrderNumber as the guid. When the document, header, content or OrderNumber is null
        /// it falls back to the literal "Error", so a missing value shows up as that text rather
        /// than as null or empty.
        /// </summary>
        public string TryGetGuidFromMessage(Document doc)
        {
            string guid = "Error";

            if (doc != null)
            {
                DocumentHeader header = doc.Header;

                if (header != null && header.Content != null && header.Content.OrderNumber != null)
                {
                    guid = header.Content.OrderNumber;
                }

            }
            return guid;
         }

        #endregion GetSSCC

        #region GetCodeDetails

        public Document SetCodeDetailDocument(string warehouseId, string userId, string code, string docType, string guid)
        {
            Document doc = new Document()
            {
                Header = new DocumentHeader(warehouseId, userId, code , docType, guid)
            };

            return doc;
        }

        /// <summary>
        /// Copies content fields into invResult as named args, and the set of fields depends on
        /// ItemType. Nothing is added for a null invResult, a null or empty ItemType, or an
        /// ItemType that matches none of the three cases.
        /// </summary>
        public void GetCodeDetailsCaption(Document doc,InvokeResult invResult) 
        {
            try
            {
                if (invResult != null && doc != null && doc.Header != null)
                {
                    DocumentHeader header = doc.Header;

                    if (header != null && header.Content != null)
                    {
                        Content c = header.Content;

                        if (!string.IsNullOrEmpty(c.ItemType))
                        {
                            // The match is case-sensitive, so an ItemType of "SSCC" falls through
                            // and adds nothing.
                            switch (c.ItemType)
                            {
                                case "storageAddr":
                                    invResult.AddArg("Code", c.Code);
                                    invResult.AddArg("ItemType", c.ItemType);
                                    invResult.AddArg("Documents", c.Documents);
                                    break;
                                case "sscc":
                                    invResult.AddArg("Code", c.Code);
                                    invResult.AddArg("ItemType", c.ItemType);
                                    invResult.AddArg("Status", c.Status);
                                    invResult.AddArg("Documents", c.Documents);
                                    break;
                                case "sgtin":
                                    invResult.AddArg("Code", c.Code);
                                    invResult.AddArg("ItemType", c.ItemType);
                                    invResult.AddArg("Gtin", c.Gtin);
                                    invResult.AddArg("Name", c.Name);
                                    invResult.AddArg("BatchNr", c.BatchNr);
                                    invResult.AddArg("ExpirationDate", c.ExpirationDate);
                                    invResult.AddArg("Status", c.Status);
                                    invResult.AddArg("Documents", c.Documents);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from property access or AddArg is logged and swallowed. Args added
                // before the failure stay in invResult.
                Log.Write("Конвертация данный по детализации параметров объекта завершилась не успешно", ex);
            }
        }

        /// <summary>
        /// Makes one Row per content item, in list order, with the fields Gtin, Name, BatchNr,
        /// ExpirationDate and Quantity. It returns an empty collection when Items is null.
        /// </summary>
        public RowCollection GetCodeDetailsItems(Document doc)
        {
            RowCollection items = new RowCollection();

            try
            {
                if (doc != null && doc.Header != null)
                {
                    DocumentHeader header = doc.Header;

                    if (header != null && header.Content != null && header.Content.Items != null)
                    {
                        foreach (var rowItem in header.Content.Items)
                        {
                            Row r = new Row();

                            r.SetField("Gtin",rowItem.Gtin);
                            r.SetField("Name", rowItem.Name);
                            r.SetField("BatchNr", rowItem.BatchNr);
                            r.SetField("ExpirationDate", rowItem.ExpirationDate);

                            // A null Quantity becomes "0", so every row has a Quantity field. For
                            // example, a quantity of 15 is stored as the text "15".
                            if (rowItem.Quantity != null)
                            {
                                r.SetField("Quantity", rowItem.Quantity.ToString());
                            }
                            else
                            {
                                r.SetField("Quantity", "0");
                            }

                            items.Add(r);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows built before the failure are still returned to the caller.
                Log.Write("Конвертация данный по детализации предметов объекта завершилась не успешно", ex);
            }


            return items;
        }
        /// <summary>
        /// NavigateUp is a single object, so this yields zero or one row. With Newtonsoft.Json, an
        /// empty JSON object still deserializes to a non-null value, so "{}" gives one row whose
        /// fields are unset.
        /// </summary>
        public RowCollection GetCodeDetailsNavigateUp(Document doc)
        {
            RowCollection items = new RowCollection();

            try 
            {
                if (doc != null && doc.Header != null)
                {
                    DocumentHeader header = doc.Header;

                    if (header != null && header.Content != null && header.Content.NavigateUp != null)
                    {
                        Row r = new Row();
                        r.SetField("Code", header.Content.NavigateUp.Code);
                        r.SetField("ItemType", header.Content.NavigateUp.ItemType);
                        r.SetField("Status", header.Content.NavigateUp.Status);

                        items.Add(r);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Конвертация данный по детализации навигационных предметов объекта завершилась не успешно", ex);
            }

            return items;
        }
        /// <summary>
        /// Gives the same Code, ItemType and Status row shape as GetCodeDetailsNavigateUp, but one
        /// row per NavigateDown entry, in list order. An empty list yields an empty collection.
        /// </summary>
        public RowCollection GetCodeDetailsNavigateDown(Document doc)
        {
            RowCollection items = new RowCollection();

            try
            {
                if (doc != null && doc.Header != null)
                {
                    DocumentHeader header = doc.Header;

                    if (header != null && header.Content != null && header.Content.NavigateDown != null)
                    {
                        foreach(var navItem in header.Content.NavigateDown)
                        {
                            Row r = new Row();
                            r.SetField("Code", navItem.Code);
                            r.SetField("ItemType", navItem.ItemType);
                            r.SetField("Status", navItem.Status);

                            items.Add(r);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Конвертация данный по детализации навигационных предметов объекта завершилась не успешно", ex);
            }

            return items;
        }

        #endregion GetCodeDetails

    }
}
