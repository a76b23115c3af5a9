/*
 * Builds, without running them, the ordered list of SQL commands that insert a transaction master,
 * its optional sofor rows and its detail rows with their stock transactions. The master command is
 * added first and returns its new key in the output parameter RMasterId. Each child command has
 * its @MasterId placeholder rewritten to @RMasterId so it binds to that output, which means the
 * list must run in the order built.
 */
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper;
using Telvenor.Helper.Services.Options;
using Telvenor.Model.General;
using Dapper;
using Microsoft.EntityFrameworkCore;
using GalbeLor.Customer.Model;
using GalbeLor.Finance.Model;
using GalbeLor.General.Model;
using GalbeLor.Stock.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GalbeLor.Stock.Context.Helpers
{
    public static partial class TMDSB_Operations
    {
        public static async Task<List<TSqlExec>> SqlForMasterDetailInsert<Tentity, Tentity2, Tentity3>(Tentity tentity, TokenInfo tokenInfo, TSqlContext dbcontext, List<Tentity2> details, List<Tentity3> detailssofor = null) where Tentity : TransactionMasterBase where Tentity2 : TransactionDetailBase where Tentity3 : TransactionMasterSoforBase
        {
                List<TSqlExec> sqlExec = new List<TSqlExec>();
                tentity.SetTokenForInsert(tokenInfo);
                sqlExec.Add(new TSqlExec
                {
                    Command = tentity.TakeInsertCommand(),
                    Item = tentity,
                    SqlOut = new TSqlOutParams
                    {
                        OutParamName = "RMasterId"
                    }

                });

                // Options are loaded once and passed to the stock transaction build for every
                // detail.
                var options = await OptionsOperationCache<FenbenixStockOptions>.GetParams(tokenInfo, dbcontext);

                // A null list skips this block, and an empty list adds no commands.
                if (detailssofor != null)
                {
                    foreach (var o in detailssofor)
                    {
                        o.SetTokenForInsert(tokenInfo);
                        sqlExec.Add(new TSqlExec
                        {
                            Command = o.TakeInsertCommand().Replace("@MasterId", "@RMasterId"),
                            Item = o
                        });
                    }

                }

                // IslemTipId 1 maps to operation type 3, and any other value, including 0, maps to
                // 4.
                var operationType = tentity.IslemTipId == 1 ? 3 : 4;

                await MCK_Operations.KullaniciKontrolEt(operationType);


                var stockHarekets = new List<StockHareket>();

                if (details != null)
                {
                    // i numbers details from 0, so the first detail's key comes back as RDetayId0
                    // and the second as RDetayId1; the same i goes to StockTransactionsInsert.
                    int i = 0;
                    foreach (var m in details)
                    {
                        m.SetTokenForInsert(tokenInfo);
                        sqlExec.Add(new TSqlExec
                        {
                            Command = m.TakeInsertCommand().Replace("@MasterId", "@RMasterId"),
                            Item = m,
                            SqlOut = new TSqlOutParams
                            {
                                OutParamName = "RDetayId" + i

                            }
                        });

                      // A detail's stock transaction commands follow directly after that detail's
                      // insert.
                      sqlExec.AddRange( await OperationExtension.StockTransactionsInsert(m, tokenInfo, dbcontext,tentity,i,options));

                        i++;
                    }
                }

                // Only approved masters get the ProcessHareketSQL commands, which are added after
                // all detail commands.
                if (tentity.Onaylandi)
                    await ProcessHareketSQL(sqlExec, tokenInfo, operationType);

                return sqlExec;
        }
    }
}
