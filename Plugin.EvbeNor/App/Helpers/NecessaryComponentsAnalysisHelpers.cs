/*
 * Runs start-up self-checks and reports them as a text table. RunAnalysis calls each private
 * check, and each check returns true or false and logs its own success or error. The table, with a
 * row count, is then written to the log and returned. The POS-server check runs only when
 * PosConfig.IsEnabled is true; null counts as disabled. The cafe session handler calls RunAnalysis
 * whenever a session opens.
 */
using ConsoleTables;
using System;
using System.Collections.Generic;
using Plugin.EvbeNor.App.Extensions;
using RestSharp;
using Serilog;
using PaymentsData = Clients.IikoCard.Pos.Models.PaymentsData;
using DiscountsMode = Clients.IikoCard.Pos.Enum.DiscountsMode;

namespace Plugin.EvbeNor.App.Helpers
{
    public static class NecessaryComponentsAnalysisHelpers
    {
        public static string RunAnalysis()
        {
            var table = new ConsoleTable(
                new ConsoleTableOptions
                {
                    Columns =
                        new List<string>
                        {
                            "Имя теста",
                            "Результат теста"
                        },
                    EnableCount = true
                });

            // Each result appears as "True" or "False", from the bool's ToString.
            table
                .AddRow("Пользователь для плагина", CredentialsAnalysis().ToString())
                .AddRow("Бонусный тип", BonusTypeAnalysis().ToString());


            if (PluginContext.PosConfig.IsEnabled.GetValueOrDefault())
            {
                table.AddRow( "Доступ к POS-серверу", PosAnalysis().ToString() );
            }

            Log.Information(table.ToString());

            return table.ToString();
        }

        private static bool CredentialsAnalysis()
        {
            try
            {
                // The null case is thrown inside the try so it reaches the same error log and
                // false result as any other failure.
                if (PluginContext.Credentials == null)
                {
                    throw new InvalidOperationException("Пользователь с заданным пин кодом не найден.");
                }

                Log.Information("Доступ к пользователю используя пин код удалось получить.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить доступ к функционалу API по пин коду в связи с проблемой: {ErrorMessage}.", ex.Message);
                return false;
            }
        }

        private static bool BonusTypeAnalysis()
        {
            try
            {
                if (PluginContext.Operations.GetBonusPaymentType() == null)
                {
                    // When no bonus type is found, the available payment types are logged first to
                    // show which names exist.
                    Log.Information("Доступные плагину типы оплаты: {@PaymentTypes}", PluginContext.Operations.GetPaymentTypes());
                    throw new InvalidOperationException($"Бонусный тип с нужным названием не найден.");
                }

                Log.Information("Бонусный тип оплаты удалось установить.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось найти бонусный тип оплаты по причине: {ErrorMessage}.", ex.Message);
                return false;
            }
        }

        private static bool PosAnalysis()
        {
            try
            {
                // Payments are requested for a freshly generated Guid only to test the connection;
                // the returned data are not examined. Only a non-null ErrorException counts as
                // failure, and it is rethrown to reach the shared catch.
                var payments = PluginContext.PaymentClient.GetPayments(Guid.NewGuid(), DiscountsMode.ByTransactions);

                if (payments.ErrorException != null)
                {
                    throw payments.ErrorException;
                }

                Log.Information("Доступ к POS-серверу успешно получен.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить доступ к POS-серверу по причине: {ErrorMessage}.", ex.Message);
                return false;
            }
        }
    }
}
