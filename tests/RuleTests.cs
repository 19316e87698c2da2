/*
 * Tests for parameter conversion, script placeholder rewriting, typed value reading, ini
 * configuration, and page loading that depends on the local dog plug. The control registry, the
 * dog plug and config.ini are static or on disk and shared by all tests, so the assembly attribute
 * turns off parallel runs. LoadPage registers the factories, plugs the dog and loads strPage into
 * a new document for the tests that need one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FreeGrid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Methods that dll strings of the tests name.
    /// </summary>
    public class DllTarget
    {
        /// <summary>
        /// The value test expects "doc:d2" from a dll string with no ':' part, which matches this
        /// instance overload.
        /// </summary>
        public string Echo(NorviviaDocument doc)
        {
            return "doc:" + doc.ID;
        }

        /// <summary>
        /// The value test expects "d2:arg" from a dll string with a ":arg" suffix, which matches
        /// this static overload that also takes the suffix text.
        /// </summary>
        public static string Echo(NorviviaDocument doc, string strArg)
        {
            return doc.ID + ":" + strArg;
        }
    }

    public class RuleTests
    {
        /// <summary>
        /// Attribute values carry quotes and a backslash so the JSON test can check escaping. The
        /// children mix a registered tag (relatefields), an unregistered tag (unknown) and a tag
        /// registered by type name (broken).
        /// </summary>
        const string strPage = "<page><init><i id='rid' type='request' arg='id'/></init>"
            + "<show><norvivia_dialog id='dlg' name='say \"hi\"' desc='a\\b'><sa w='\"x\"'/><s font-family='\"Arial\"'/>"
            + "<c><relatefields id='rel'/><unknown id='x'/><broken id='b'/></c></norvivia_dialog></show></page>";

        /// <summary>
        /// LoadFile throws CanSeeExcept while the dog is unplugged, so the dog is plugged here,
        /// after the factories are registered.
        /// </summary>
        static NorviviaDocument LoadPage(string strId)
        {
            NorviviaControl.Register("norvivia_dialog", () => new NorviviaDialog());
            NorviviaControl.Register("relatefields", () => new NorviviaRelateFields());
            NorviviaControl.Register("broken", typeof(NorviviaDialog).Assembly, "FreeGrid.NoSuchControl");
            NorviviaDogInfo.PDPTimeDog.PlugLocalDog(true);
            NorviviaDocument doc = new NorviviaDocument(strId);
            doc.LoadFile(strPage, false, false, null);
            return doc;
        }

        [Fact]
        public void ParamConverterTypesTextValuesAndArrays()
        {
            // Plain text and null pass through as they are. A typed "[1,2,3]" becomes an int
            // array, but "[]" typed string stays the literal text "[]".
            object[] arrValues = ParamConverter.Parse("plain \"text\"", "{value:\"12\",type:\"int\"}", "{value:\"[1,2,3]\",type:\"int\"}",
                "{value:\"[]\",type:\"string\"}", null);
            Assert.Equal("plain \"text\"", arrValues[0]);
            Assert.Equal(12, arrValues[1]);
            Assert.Equal(new[] { 1, 2, 3 }, arrValues[2]);
            Assert.Equal("[]", arrValues[3]);
            Assert.Null(arrValues[4]);
            // "1.5" does not parse as an int, so the call raises a FormatException rather than
            // rounding.
            Assert.ThrowsAny<FormatException>(() => ParamConverter.GetParam("{value:\"1.5\",type:\"int\"}"));
        }

        [Fact]
        public void ScriptParserMakesClientIdsValuesAndRelations()
        {
            NorviviaDocument doc = LoadPage("d1");
            Assert.Equal("$Y(\"d1_a\")+$Y(\"d1_b\")", NorviviaScriptParser.Parse(doc, "@@a@@+@@b@@"));

            AjaxPro.JavaScriptArray arrArgs = new AjaxPro.JavaScriptArray();
            AjaxPro.JavaScriptObject jso = new AjaxPro.JavaScriptObject();
            jso["id"] = "a";
            jso["value"] = "5";
            arrArgs.Add(jso);
            // Placeholders take the value of the argument with the same id. "b" has no argument,
            // so it becomes empty: "v=5,w=".
            Assert.Equal("v=5,w=", NorviviaScriptParser.ParseValue(new AjaxJsArray(arrArgs), "v=@@a@@,w=@@b@@"));

            // The test expects "rel" once and in first-seen order, with "none" dropped because no
            // such control exists.
            List<NorviviaControl> lstRelate = NorviviaScriptParser.ParseRelate(doc, "@@rel@@ @@dlg@@ @@rel@@ @@none@@");
            Assert.Equal(new[] { "rel", "dlg" }, lstRelate.ConvertAll(c => c.Id));
            Assert.Single(doc.GetMainControl().Children);
        }

        [Fact]
        public void ValueGetterConvertsTypesAndCallsDll()
        {
            NorviviaDocument doc = new NorviviaDocument("d2");
            // The type name "DATE" is given in capitals, so the type match must ignore case for
            // dates.
            Assert.Equal(new DateTime(2024, 5, 6), NorviviaValueGetter.GetData(doc, "DATE", "2024-05-06"));
            Assert.Equal(1.5m, NorviviaValueGetter.GetData(doc, "decimal", "1.5"));
            Assert.Equal(7, NorviviaValueGetter.GetData(doc, "int", "7"));
            Assert.Equal("as is", NorviviaValueGetter.GetData(doc, "other", "as is"));
            // Empty text under a numeric type gives null, not 0.
            Assert.Null(NorviviaValueGetter.GetData(doc, "int", ""));
            Assert.Equal("doc:d2", NorviviaValueGetter.GetData(doc, "dll", "Tests.DllTarget.Echo"));
            Assert.Equal("d2:arg", NorviviaValueGetter.GetData(doc, "dll", "Tests.DllTarget.Echo:arg"));
        }

        [Fact]
        public void ConfigHelperIniSetThenGet()
        {
            // Config is read from config.ini, not the database, and the file is deleted so earlier
            // runs leave no keys.
            NorviviaCommon.BaseInformation.CONFIG_FROM_DB = false;
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"));
            Assert.True(ConfigHelper.SetConfig("Config", "Title", "one"));
            Assert.True(ConfigHelper.SetConfig("Other", "Title", "two"));
            // The second write to Config/Title replaces "one", while Other/Title keeps "two".
            Assert.True(ConfigHelper.SetConfig("Config", "Title", "three"));
            // The one-argument GetConfig reads from the Config section. A missing key comes back
            // as "", not null.
            Assert.Equal("three", ConfigHelper.GetConfig("Title"));
            Assert.Equal("two", ConfigHelper.GetConfig("Other", "Title"));
            Assert.Equal("", ConfigHelper.GetConfig("Missing"));
        }

        [Fact]
        public void LoadFileRefusedUntilDogPlugged()
        {
            // The dog plug is static, so LoadPage plugging it later in the test makes the second
            // load succeed.
            NorviviaDogInfo.PDPTimeDog.PlugLocalDog(false);
            NorviviaDocument doc = new NorviviaDocument("d3");
            Assert.Throws<GardetorUsing.CanSeeExcept>(() => doc.LoadFile(strPage, true, false, null));
            string strJson = LoadPage("d3").GetJSON(true);
            // Keys are unquoted and the init items come first in the JSON.
            Assert.StartsWith("{ init : [{ id:\"rid\",type:\"request\",arg:\"id\"}]", strJson);
            Assert.Contains("name:\"say \\\"hi\\\"\",desc:\"a\\\\b\"", strJson);
            // sa attributes land in selfattr and s attributes in styles, with quoted keys and
            // escaped values.
            Assert.Contains("selfattr:{\"w\":\"\\\"x\\\"\"},styles:{\"font-family\":\"\\\"Arial\\\"\"}", strJson);
        }
    }
}
