using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using CommonExtend;
using DatabaseExtend;
using Kingshop.Entity;
using Kingshop.Safe.Api.TaoBao;

namespace Kingshop.Safe.Controller
{
    // Taobao receiver data, encrypted and decrypted through the company's RDS service.
    public class TaoBaoSafeController
    {
        // Taobao cipher text: type "phone" reads $<first digits>$<Base64 cipher>$<key version>$, the other types
        // ~<Base64 cipher>~<key version>~ (a nick or name may carry a search index before the version).
        public static bool isEncryptData(string data, string type)
        {
            char separator = type == "phone" ? '$' : '~';
            if (string.IsNullOrEmpty(data) || data.Length < 4 || data[0] != separator || data[data.Length - 1] != separator)
            {
                return false;
            }
            string cipher = data.Split(separator)[separator == '$' ? 2 : 1];
            return cipher.Length % 4 == 0 && Regex.IsMatch(cipher, "^[A-Za-z0-9+/]+={0,2}$");
        }

        // Fills ReceiverMobileStringIndex with the Taobao cipher text of ReceiverMobile, which Taobao orders
        // store as their search index (rows keyed by RetailOrderID).
        public static void EncryptReceiverInfo(string sessionKey, DataTable dt)
        {
            if (!dt.Columns.Contains("ReceiverMobileStringIndex"))
            {
                dt.Columns.Add("ReceiverMobileStringIndex", typeof(string));
            }
            List<orderSensitiveInfo> infos = dt.Rows.Cast<DataRow>().Select(r => new orderSensitiveInfo
            {
                OrderNo = ConvertService.ConvertToString(r["RetailOrderID"]),
                ReceiverMobile = ConvertService.ConvertToString(r["ReceiverMobile"])
            }).ToList();
            infos = new ApiEncryptClient().Encrypt(sessionKey, infos);
            for (int i = 0; i < infos.Count; i++)
            {
                if (infos[i].ReceiverMobile != ConvertService.ConvertToString(dt.Rows[i]["ReceiverMobile"]))
                {
                    dt.Rows[i]["ReceiverMobileStringIndex"] = infos[i].ReceiverMobile;
                }
            }
        }

        public static void DecryptDataTableReceiverInfo(DataTable dt, Database db, DbConnection conn, DbTransaction trans)
        {
            DecryptDataTableReceiverInfo(dt, false, db, conn, trans);
        }

        // Puts the plain receiver (decrypted with the shop's session) into the rows of dt that are Taobao orders
        // stored encrypted. A failed decrypt is thrown with isThrowException, else logged.
        public static void DecryptDataTableReceiverInfo(DataTable dt, bool isThrowException, Database db, DbConnection conn, DbTransaction trans)
        {
            DataTable orders = SafeController.GetEncryptedOrders(dt, (int)PlatformType.TaoBao, db, conn, trans);
            foreach (IGrouping<string, DataRow> shop in orders.Rows.Cast<DataRow>().GroupBy(r => ConvertService.ConvertToString(r["SessionKey"])))
            {
                List<orderSensitiveInfo> infos = shop.Select(r => new orderSensitiveInfo
                {
                    OrderNo = ConvertService.ConvertToString(r["RetailOrderID"]),
                    ReceiverName = ConvertService.ConvertToString(r["ReceiverNameEncrypt"]),
                    ReceiverAddress = ConvertService.ConvertToString(r["ReceiverAddressEncrypt"]),
                    ReceiverMobile = ConvertService.ConvertToString(r["ReceiverMobileEncrypt"]),
                    ReceiverPhone = ConvertService.ConvertToString(r["ReceiverPhoneEncrypt"])
                }).ToList();
                try
                {
                    infos = new ApiEncryptClient().Decrypt(shop.Key, infos);
                }
                catch (System.Exception ex)
                {
                    if (isThrowException)
                    {
                        throw;
                    }
                    Log.SaveLog("TaoBaoSafeController(DecryptDataTableReceiverInfo)", ex);
                    continue;
                }
                foreach (orderSensitiveInfo info in infos)
                {
                    foreach (DataRow dr in dt.Select("RetailOrderID='" + info.OrderNo.Replace("'", "''") + "'"))
                    {
                        Fill(dr, "ReceiverName", info.ReceiverName);
                        Fill(dr, "ReceiverAddress", info.ReceiverAddress);
                        Fill(dr, "ReceiverMobile", info.ReceiverMobile);
                        Fill(dr, "ReceiverPhone", info.ReceiverPhone);
                    }
                }
            }
        }

        private static void Fill(DataRow dr, string column, string value)
        {
            if (!string.IsNullOrEmpty(value) && dr.Table.Columns.Contains(column))
            {
                dr[column] = value;
            }
        }
    }
}
