/*
 * Turns installer exceptions into user-facing Russian messages. Describe first unwraps single-item
 * aggregates and reflection wrappers. It then matches the inner type in a fixed order and appends
 * the exception's own text only when that text contains Cyrillic. ForDialog gives one line per
 * distinct aggregated failure and adds the log path. Network errors go to DescribeWeb, which
 * checks for an HTTP response before the transport status.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;

namespace CalneFen.Setup
{
    internal static class SetupError
    {
        public static string Describe(Exception error)
        {
            Exception inner = Unwrap(error);
            if (inner is SteamLicenseRequiredException)
                return "КУПИТЕ ОФИЦИАЛЬНУЮ ЛИЦЕНЗИЮ DELTARUNE В STEAM";
            // Component messages are passed through verbatim. This check stays ahead of the
            // generic IOException branch, which would otherwise replace them.
            if (inner is System.IO.IOException && inner.Message.StartsWith("Компонент ", StringComparison.OrdinalIgnoreCase))
                return inner.Message;
            if (inner is InsufficientDiskSpaceException)
                return inner.Message + " Освободите место и нажмите «Повторить».";
            if (inner is UnauthorizedAccessException) return "Нет доступа к файлу или папке. Проверьте код закрытой беты и разрешите установщику права администратора.";
            // PathTooLong, DirectoryNotFound, FileNotFound and InvalidData all derive from
            // IOException, so these checks must come before the generic IOException branch.
            if (inner is System.IO.PathTooLongException) return "Слишком длинный путь Windows. Выберите стандартную папку DELTARUNE в Steam.";
            if (inner is System.IO.DirectoryNotFoundException || inner is System.IO.FileNotFoundException) return "Не найден обязательный файл DELTARUNE. Проверьте файлы игры в Steam и повторите установку." + (HasRussianText(inner.Message) ? " " + inner.Message : "");
            if (inner is System.IO.InvalidDataException) return "Полученный файл релиза не прошёл проверку безопасности." + (HasRussianText(inner.Message) ? " " + inner.Message : "");
            var web = inner as WebException;
            if (web != null) return DescribeWeb(web);
            if (inner is System.IO.IOException) return HasRussianText(inner.Message) ? "Ошибка чтения или записи файлов: " + inner.Message : "Не удалось прочитать или записать файлы. Закройте DELTARUNE и повторите попытку.";
            if (inner is SecurityException) return "Windows запретила операцию из-за настроек безопасности. Разрешите установщику выполнить изменение.";
            return HasRussianText(inner.Message) ? inner.Message : "Произошла неизвестная ошибка установки.";
        }

        public static string ForDialog(Exception error)
        {
            // This only catches a license exception that unwrapping reaches, so a multi-item
            // aggregate containing one is described line by line instead.
            if (Unwrap(error) is SteamLicenseRequiredException) return "КУПИТЕ ОФИЦИАЛЬНУЮ ЛИЦЕНЗИЮ DELTARUNE В STEAM";
            AggregateException aggregate = error as AggregateException;
            // Duplicates are dropped case-insensitively, so three identical timeouts produce a
            // single "- " line.
            string message = aggregate == null ? Describe(error) : string.Join(Environment.NewLine, aggregate.Flatten().InnerExceptions.Select(item => "- " + Describe(item)).Distinct(StringComparer.OrdinalIgnoreCase));
            return message + Environment.NewLine + Environment.NewLine + "Подробный журнал: " + SetupLog.LogPath;
        }

        private static string DescribeWeb(WebException error)
        {
            var response = error.Response as HttpWebResponse;
            // A received response takes priority, so a 503 reply reports HTTP 503 whatever the
            // Status value is.
            if (response != null) return "Сервер релизов вернул HTTP " + (int)response.StatusCode + ". Повторите попытку через несколько секунд.";
            if (error.Status == WebExceptionStatus.Timeout) return "Сервер не ответил вовремя. Проверьте интернет-соединение и повторите попытку.";
            if (error.Status == WebExceptionStatus.NameResolutionFailure) return "Не удалось подключиться к российскому серверу релизов. Проверьте интернет-соединение.";
            if (error.Status == WebExceptionStatus.ConnectFailure) return "Не удалось подключиться к серверу релизов. Проверьте интернет-соединение.";
            if (error.Status == WebExceptionStatus.TrustFailure) return "Не удалось проверить TLS-сертификат сервера релизов. На Linux обновите системные CA-сертификаты и повторите попытку; проверка безопасности не отключается.";
            return "Произошла сетевая ошибка. Проверьте интернет-соединение и повторите попытку.";
        }

        private static bool HasRussianText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Any single character in the Cyrillic block U+0400–U+04FF is enough, so English-only
            // framework messages stay hidden behind generic text.
            foreach (char ch in value) if (ch >= '\u0400' && ch <= '\u04ff') return true;
            return false;
        }

        private static Exception Unwrap(Exception error)
        {
            while (error != null)
            {
                AggregateException aggregate = error as AggregateException;
                if (aggregate != null)
                {
                    AggregateException flat = aggregate.Flatten();
                    // Aggregates with several inner exceptions are left as they are, and Describe
                    // then reaches its final fallback.
                    if (flat.InnerExceptions.Count == 1) { error = flat.InnerExceptions[0]; continue; }
                }
                TargetInvocationException target = error as TargetInvocationException;
                if (target != null && target.InnerException != null) { error = target.InnerException; continue; }
                break;
            }
            // A null input yields a placeholder, so callers can read Message without checking for
            // null.
            return error ?? new Exception("Неизвестная ошибка установки.");
        }
    }
}
