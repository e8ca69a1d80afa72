/*
 * Tests an XML preinstall check evaluator end to end. Each test writes a check file and runs
 * `Evaluator.Evaluate` on it, then reads the verdict the evaluator leaves in the registry under
 * HKLM. The conditions test the values that the static constructor puts under HKCU. `Reg` and
 * `Node` build the condition XML, and `Check` clears the product key before each run so that no
 * earlier verdict is read.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;
using ZenroLix.PreinstallCheck;

namespace Tests
{
    // A class that a <module> names; the check passes its params to it.
    public class TestModule
    {
        /// <summary>
        /// Ignores `condition` and returns the "code" param as the result, so the test decides the
        /// failure code; `int.Parse` throws if that param isn't a number.
        /// </summary>
        public int ReturnCode(object condition, Dictionary<string, string> @params)
        {
            return int.Parse(@params["code"]);
        }
    }

    public class PreinstallCheckTests
    {
        /// <summary>
        /// A full key name with its hive, as `Registry.SetValue` takes it, and also the "key" param
        /// of every `Reg` condition.
        /// </summary>
        const string Data = @"HKEY_CURRENT_USER\Software\ZenroLixTests";
        /// <summary>
        /// Relative to `Registry.LocalMachine`; the product name is appended after the trailing
        /// backslash.
        /// </summary>
        const string Products = @"SOFTWARE\Northwind Education\Installation\Products\";

        /// <summary>
        /// Runs once before any test: Edition is the string "Pro" and Version is the DWORD 7, and
        /// every comparison below relies on them.
        /// </summary>
        static PreinstallCheckTests()
        {
            Registry.SetValue(Data, "Edition", "Pro");
            Registry.SetValue(Data, "Version", 7, RegistryValueKind.DWord);
        }

        // Evaluates the check file as Main does and returns the product's key with the verdict.
        static RegistryKey Check(string product, string body)
        {
            // Passing false means no exception is thrown if the key is absent, and removing it
            // stops a verdict from an earlier run being read.
            Registry.LocalMachine.DeleteSubKeyTree(Products + product, false);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<preinstall product=\"" + product + "\">" + body + "</preinstall>");
            // `Evaluate` returns 0 for passing and failing checks alike; only the registry values
            // tell them apart.
            Assert.Equal(0, new Evaluator().Evaluate(file));
            return Registry.LocalMachine.OpenSubKey(Products + product);
        }

        /// <summary>
        /// `more` goes inside the condition after the three params, for example a returnOnFailure
        /// param.
        /// </summary>
        static string Reg(string name, string value, string expected, string more = "")
        {
            return "<condition name=\"" + name + "\"><param name=\"key\" value=\"" + Data + "\"/><param name=\"value\" value=\"" + value
                + "\"/><param name=\"expected\" value=\"" + expected + "\"/>" + more + "</condition>";
        }

        static string Node(string name, params string[] children)
        {
            return "<condition name=\"" + name + "\">" + string.Concat(children) + "</condition>";
        }

        [Fact]
        public void PassingCheckRecordsSucceeded()
        {
            // Edition equals Pro; Version is 1 (false) or 7 (true), so the or holds; Edition is
            // not Home, so the not holds; all three children of the and are true.
            RegistryKey key = Check("Pass", Node("and",
                Reg("CompareRegString", "Edition", "Pro"),
                Node("or", Reg("CompareRegInt", "Version", "1"), Reg("CompareRegInt", "Version", "7")),
                Node("not", Reg("CompareRegString", "Edition", "Home"))));

            Assert.Equal(-1, key.GetValue("Succeeded"));
            Assert.Null(key.GetValue("Abort Reason"));
        }

        [Fact]
        public void FailingCheckRecordsTheReason()
        {
            string messages = "<messages><message errorCode=\"5\" message=\"Needs version 8\"/></messages>";
            // returnOnFailure 5 matches the message with errorCode 5, so its text becomes the
            // Abort Reason.
            RegistryKey key = Check("Configured", messages + Reg("CompareRegInt", "Version", "8", "<param name=\"returnOnFailure\" value=\"5\"/>"));
            Assert.Equal(0, key.GetValue("Succeeded"));
            Assert.Equal("Needs version 8", key.GetValue("Abort Reason"));

            // With no returnOnFailure the failed comparison gives code 1, which has no message, so
            // the generic text with that code is written.
            key = Check("Generic", messages + Reg("CompareRegString", "Edition", "Home"));
            Assert.Equal(0, key.GetValue("Succeeded"));
            Assert.Equal("PreInstall check failed due to error code 1", key.GetValue("Abort Reason"));
        }

        [Fact]
        public void ModuleConditionRunsTheNamedClass()
        {
            // `type` is an assembly-qualified name, and a condition reaches the module through
            // ref="m", with `name` naming the method to call.
            string modules = "<modules><module id=\"m\" type=\"Tests.TestModule, Tests, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null\"/></modules>";
            RegistryKey key = Check("Module", modules + "<condition ref=\"m\" name=\"ReturnCode\"><param name=\"code\" value=\"6\"/></condition>");
            Assert.Equal("PreInstall check failed due to error code 6", key.GetValue("Abort Reason"));
        }

        [Theory]
        [InlineData("<condition name=\"CompareRegString\"><param name=\"key\" value=\"" + Data + "\"/><param name=\"value\" value=\"Missing\"/></condition>", 2)]
        [InlineData("<condition name=\"CompareRegString\"><param name=\"key\" value=\"" + Data + "\"/><param name=\"value\" value=\"Edition\"/></condition>", 3)]
        [InlineData("<condition name=\"CompareRegInt\"><param name=\"key\" value=\"" + Data + "\"/><param name=\"value\" value=\"Version\"/><param name=\"expected\" value=\"seven\"/></condition>", 2)]
        [InlineData("<condition name=\"not\"><condition name=\"and\"/><condition name=\"and\"/></condition>", 1)]
        [InlineData("<condition name=\"not\"><condition name=\"and\"><param name=\"returnOnFailure\" value=\"4\"/></condition></condition>", 4)]
        [InlineData("<condition name=\"and\"><condition name=\"NoSuchCheck\"/><condition name=\"not\"/></condition>", -2)]
        [InlineData("<condition name=\"or\"><condition name=\"not\"/><condition name=\"NoSuchCheck\"/></condition>", -2)]
        public void FailureCodes(string condition, int code)
        {
            // Cases in order: a value that doesn't exist gives 2; an existing value with no
            // expected param gives 3; a non-numeric expected value for an int comparison gives 2;
            // a not with two children gives 1; a returnOnFailure of 4 inside a not gives 4; an
            // unknown condition name gives -2, whether it comes first in an and or second in an
            // or.
            RegistryKey key = Check("Codes", condition);
            Assert.Equal("PreInstall check failed due to error code " + code, key.GetValue("Abort Reason"));
        }
    }
}
