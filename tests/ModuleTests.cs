/*
 * Checks the conversion of SDATA query trees to SQL through a model config, plus the PDF notice,
 * reading the first entry of a password-protected zip, and drive-to-UNC mapping through ads.ini.
 * The converter gets its model at construction and resolves each member access through the config
 * registered for the receiver's name. Each binary operation is bracketed, strings are quoted with
 * single quotes doubled, and date functions turn into SQL Server expressions. The second check
 * switches the thread culture and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HttpServer.SDATA.SDataQueryLanguage;
using Ionic.Zip;
using Melvazo.HttpServer.Modules;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ModuleTests
    {
        [Fact]
        public void QueryTreeBecomesSqlThroughTheModelConfig()
        {
            var model = new SDataModelConverter { RootConfigName = "companies" };
            // The config maps member Name to the column C.CNAME1 and has no parent config.
            model.Configs.Add("companies", new ModelConfig(JObject.Parse("{\"super\":null,\"map\":{\"Name\":\"C.CNAME1\"}}")));
            var converter = new SDataQueryExpressionConverter(model);

            // The tree is Name = string AND (LIKE OR BETWEEN), covering mapping, quoting,
            // functions and date literals.
            var tree = new SDataQueryBinaryOperation
            {
                Operator = BinaryOperator.And,
                Left = new SDataQueryBinaryOperation
                {
                    Operator = BinaryOperator.Eq,
                    Left = new SDataQueryMemberAccess { Receiver = "companies", Member = "Name" },
                    Right = new SDataQueryLiteralString { Value = "O'Brien" }
                },
                Right = new SDataQueryBinaryOperation
                {
                    Operator = BinaryOperator.Or,
                    Left = new SDataQueryBinaryOperation
                    {
                        Operator = BinaryOperator.Like,
                        Left = new SDataQueryFunction { Name = "upper", Arguments = { new SDataQueryIdentifier { IdentifierName = "Code" } } },
                        Right = new SDataQueryLiteralString { Value = "A%" }
                    },
                    Right = new SDataQueryBetween
                    {
                        Expression = new SDataQueryMemberAccess { Receiver = "companies", Member = "CreatedOn" },
                        LowerBound = new SDataQueryLiteralDate { Year = 2024, Month = 3, Day = 5 },
                        UpperBound = new SDataQueryLiteralDate { Year = 2024, Month = 3, Day = 6, Hour = 10, Minute = 20, Second = 30 }
                    }
                }
            };
            // Name maps to C.CNAME1 but the unmapped CreatedOn stays bare, the quote is doubled,
            // the function name is upper-cased, and date literals put the day first without
            // leading zeros; only the upper bound, which sets a time, has a time part.
            Assert.Equal("((C.CNAME1 = 'O''Brien') AND ((UPPER(Code) LIKE 'A%') OR (CreatedOn BETWEEN '5/3/2024' AND '6/3/2024 10:20:30')))", converter.Convert(tree));

            var unknown = new SDataQueryBinaryOperation
            {
                Operator = BinaryOperator.Eq,
                Left = new SDataQueryMemberAccess { Receiver = "accounts", Member = "Code" },
                Right = new SDataQueryLiteralInteger { Value = 1 }
            };
            // A receiver with no registered config fails with NullReferenceException rather than a
            // clear error.
            Assert.Throws<NullReferenceException>(() => converter.Convert(unknown));

            // Date functions are values within the condition; a decimal keeps its point in any culture.
            Func<string, SDataQueryExpression[], SDataQueryFunction> call = (name, arguments) => new SDataQueryFunction { Name = name, Arguments = arguments.ToList() };
            var code = new SDataQueryIdentifier { IdentifierName = "Code" };
            var dates = new SDataQueryBinaryOperation
            {
                Operator = BinaryOperator.And,
                Left = new SDataQueryBinaryOperation { Operator = BinaryOperator.Ge, Left = call("hour", new[] { code }), Right = new SDataQueryLiteralDecimal { Value = 8.5m } },
                Right = new SDataQueryBetween
                {
                    Expression = code,
                    LowerBound = call("dateSub", new SDataQueryExpression[] { new SDataQueryLiteralInteger { Value = 3 }, call("currentDate", new SDataQueryExpression[0]) }),
                    UpperBound = call("timestampSub", new SDataQueryExpression[] { new SDataQueryLiteralInteger { Value = 500 }, call("currentTime", new SDataQueryExpression[0]) })
                }
            };
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // fr-BE writes decimals with a comma, so an output of 8.5 shows the decimal is
            // formatted without the current culture.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-BE");
            try
            {
                // hour maps to DatePart, dateSub and timestampSub to DATEADD with the amount
                // negated, and currentDate and currentTime to CONVERT over GETDATE().
                Assert.Equal("((DatePart(Hour, Code) >= 8.5) AND (Code BETWEEN DATEADD(DAY, -(3), CONVERT(VARCHAR(10),GETDATE(),101))"
                    + " AND DATEADD(MILLISECOND, -(500), CONVERT(VARCHAR(8),GETDATE(),108))))", converter.Convert(dates));
            }
            finally
            {
                // Restoring in finally keeps a failed assertion from leaving fr-BE on the thread
                // for later tests.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CreatePdfRendersTheNotice()
        {
            // Every PDF file starts with "%PDF", which is all this checks.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(MelvazoUtils.createpdf("noaccess"), 0, 4));
        }

        [Fact]
        public void ExtractZipGivesTheFirstEntryOfAProtectedZip()
        {
            var zipped = new MemoryStream();
            // DotNetZip encrypts entries added after Password is set, so both entries need "key".
            using (var zip = new ZipFile { Password = "key" })
            {
                zip.AddEntry("invoice.pdf", new byte[] { 1, 2, 3 });
                zip.AddEntry("other.txt", "x");
                zip.Save(zipped);
            }
            // The stream is rewound after Save so ExtractZip reads the archive from its start.
            zipped.Position = 0;
            string ext;
            // Only the first entry is returned, with its extension, dot included, through ext.
            MemoryStream first = MelvazoUtils.ExtractZip(zipped, "key", out ext);
            Assert.Equal(".pdf", ext);
            Assert.Equal(new byte[] { 1, 2, 3 }, first.ToArray());
        }

        [Fact]
        public void GetUncPathMapsADriveThroughAdsIni()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(dir, "ads.ini"), "[DRIVES]\nF:=\\\\server\\share\n");
            // The lowercase "f:" still matches the "F:" key, and the rest of the path is appended
            // to the share.
            Assert.Equal("\\\\server\\share\\data\\x.add", MelvazoUtils.GetUNCPath("f:\\data\\x.add", dir));
            // A drive with no entry in [DRIVES] comes back unchanged.
            Assert.Equal("g:\\data\\x.add", MelvazoUtils.GetUNCPath("g:\\data\\x.add", dir));
            Directory.Delete(dir, true);
        }
    }
}
