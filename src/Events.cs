/*
 * Turns each output line of the helper into a short display sentence, or null when the line should
 * not be shown. FromClaude and FromCodex each read one JSON event format. Both trim the line and
 * pass non-JSON text through Clip. From parsed objects they pick out text, tool calls, errors and
 * final usage. If anything in parsing throws, they return the clipped raw line instead. The out
 * token count stays zero unless a finishing event is reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace CyreVan.AISearch
{
    // Friendly sentences out of what the helper does. Only text blocks and tool calls are shown,
    // clipped to short pieces.
    internal static class Events
    {
        private static string Clip(string s, int n) { return U.Clip(s, n); }

        /// <summary>
        /// Joins the text value of each block in item.result.content with single spaces, so blocks
        /// "a" and "b" give "a b". Blocks without text are skipped. Returns null when result or
        /// content is missing, and an empty string when no block has text.
        /// </summary>
        private static string ResultText(Dictionary<string, object> item)
        {
            var result = U.Obj(item.ContainsKey("result") ? item["result"] : null);
            if (result == null || !result.ContainsKey("content")) return null;
            var arr = result["content"] as IEnumerable;
            if (arr == null) return null;
            var sb = new StringBuilder();
            foreach (var o in arr)
            {
                var block = U.Obj(o);
                string t = block != null ? U.Str(block, "text") : null;
                if (!string.IsNullOrEmpty(t)) sb.Append(t).Append(' ');
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Assistant events give one line per text block and per tool_use block. Result events give
        /// the summary or an error line plus the token total. System api_retry events give a retry
        /// warning. Every other event returns null.
        /// </summary>
        public static string FromClaude(string line, out long tokens)
        {
            tokens = 0;
            line = line.Trim();
            if (!line.StartsWith("{")) return line.Length > 0 ? Clip(line, 300) : null;
            try
            {
                var obj = U.Json.Deserialize<Dictionary<string, object>>(line);
                string type = U.Str(obj, "type");
                if (type == "assistant")
                {
                    var msg = U.Obj(obj.ContainsKey("message") ? obj["message"] : null);
                    var content = msg != null && msg.ContainsKey("content") ? msg["content"] as ArrayList : null;
                    if (content == null) return null;
                    var sb = new StringBuilder();
                    foreach (var o in content)
                    {
                        var block = U.Obj(o);
                        string bt = U.Str(block, "type");
                        if (bt == "text") sb.AppendLine(Clip(U.Str(block, "text"), 400));
                        else if (bt == "tool_use")
                        {
                            var inp = U.Obj(block.ContainsKey("input") ? block["input"] : null);
                            // The mcp__aisearch__ prefix is dropped from tool names, so
                            // "mcp__aisearch__view_page" shows as "view_page".
                            string tool = (U.Str(block, "name") ?? "").Replace("mcp__aisearch__", "");
                            // The first non-null of these input fields, in this order, names the
                            // call's target, so a call with both file_path and pattern shows
                            // file_path.
                            string what = U.Str(inp, "file_path") ?? U.Str(inp, "pattern") ?? U.Str(inp, "query")
                                ?? U.Str(inp, "url") ?? U.Str(inp, "file_name") ?? U.Str(inp, "title") ?? "";
                            // view_page calls are described by pdf, page and optional crop
                            // instead: pdf "a.pdf", page "3" and crop "x" give "PDF a.pdf p3 crop
                            // x".
                            if (tool == "view_page") what = "PDF " + U.Str(inp, "pdf") + " p" + U.Str(inp, "page")
                                + (U.Str(inp, "crop") != null ? " crop " + U.Str(inp, "crop") : "");
                            sb.AppendLine("> " + tool + "  " + Clip(what, 200));
                        }
                    }
                    string txt = sb.ToString().TrimEnd();
                    return txt.Length > 0 ? txt : null;
                }
                if (type == "result")
                {
                    var usage = U.Obj(obj.ContainsKey("usage") ? obj["usage"] : null);
                    long t = 0;
                    if (usage != null)
                    {
                        // Adds the fresh input, cache-creation input, cache-read input and output
                        // counters, with a missing or null counter counting as zero. For example,
                        // 1200 + 0 + 30000 + 800 = 32000 shows as "about 32k". Integer division
                        // turns 1999 into "1k".
                        foreach (string k in new[] { "input_tokens", "cache_creation_input_tokens", "cache_read_input_tokens", "output_tokens" })
                        {
                            object v;
                            if (usage.TryGetValue(k, out v) && v != null) t += Convert.ToInt64(v);
                        }
                    }
                    tokens = t;
                    string sub = U.Str(obj, "subtype");
                    // A result counts as a failure when is_error reads "True" in any case, or when
                    // a subtype is present and is not "success". The line then shows the result
                    // text, or the subtype when there is no text. tokens is already set, so
                    // failures still report usage.
                    if (string.Equals(U.Str(obj, "is_error"), "True", StringComparison.OrdinalIgnoreCase) || (sub != null && sub != "success"))
                        return "! " + Clip(U.Str(obj, "result") ?? sub, 400);
                    return "Finished. Used about " + (t / 1000) + "k tokens"
                        + (U.Str(obj, "num_turns") != null ? " over " + U.Str(obj, "num_turns") + " steps" : "") + ".";
                }
                if (type == "system" && U.Str(obj, "subtype") == "api_retry")
                    return "! Retrying (" + U.Str(obj, "error") + ")";
                return null;
            }
            catch { return Clip(line, 200); }
        }

        /// <summary>
        /// error and turn.failed give a "!" line. item.* events are shown by item kind and phase.
        /// turn.completed gives the summary, and there tokens is input plus output only.
        /// </summary>
        public static string FromCodex(string line, out long tokens)
        {
            tokens = 0;
            line = line.Trim();
            if (!line.StartsWith("{")) return line.Length > 0 ? Clip(line, 300) : null;
            try
            {
                var obj = U.Json.Deserialize<Dictionary<string, object>>(line);
                string type = U.Str(obj, "type") ?? "";
                if (type == "error" || type == "turn.failed")
                {
                    var err = U.Obj(obj.ContainsKey("error") ? obj["error"] : null);
                    return "! " + Clip(U.Str(err, "message") ?? U.Str(obj, "message") ?? line, 400);
                }
                if (type.StartsWith("item."))
                {
                    var item = U.Obj(obj.ContainsKey("item") ? obj["item"] : null);
                    string bt = U.Str(item, "type") ?? U.Str(item, "item_type");
                    // Messages are shown on completion and commands and web searches on start, so
                    // none of these three kinds prints twice.
                    if (bt == "agent_message" && type == "item.completed") return Clip(U.Str(item, "text"), 400);
                    if (bt == "command_execution" && type == "item.started") return "> Run  " + Clip(U.Str(item, "command"), 200);
                    if (bt == "web_search" && type == "item.started") return "> web search  " + Clip(U.Str(item, "query"), 200);
                    if (bt == "mcp_tool_call")
                    {
                        string tool = U.Str(item, "tool") ?? "";
                        if (type == "item.started")
                        {
                            var inp = U.Obj(item.ContainsKey("arguments") ? item["arguments"] : null);
                            string what = tool == "view_page"
                                ? "PDF " + U.Str(inp, "pdf") + " p" + U.Str(inp, "page") + (U.Str(inp, "crop") != null ? " crop " + U.Str(inp, "crop") : "")
                                : U.Str(inp, "query") ?? U.Str(inp, "file_name") ?? U.Str(inp, "name") ?? U.Str(inp, "title") ?? "";
                            return "> " + tool + "  " + Clip(what, 200);
                        }
                        // Only failed completions are reported; a completed call with any other
                        // status falls through to null.
                        if (type == "item.completed" && U.Str(item, "status") == "failed")
                        {
                            string why = U.Str(U.Obj(item.ContainsKey("error") ? item["error"] : null), "message");
                            // The reason comes from error.message, then ResultText, then a fixed
                            // phrase. Line breaks are flattened so it stays on one line, so
                            // "a\r\nb" becomes "a  | b".
                            if (string.IsNullOrEmpty(why)) why = ResultText(item);
                            if (string.IsNullOrEmpty(why)) why = "no reason given";
                            return "! " + tool + " failed: " + Clip(why.Replace("\r", " ").Replace("\n", " | "), 300);
                        }
                    }
                    if (bt == "error") return "! " + Clip(U.Str(item, "message"), 300);
                    return null;
                }
                if (type == "turn.completed")
                {
                    var usage = U.Obj(obj.ContainsKey("usage") ? obj["usage"] : null);
                    if (usage == null) return "Finished.";
                    long input = 0, cached = 0, output = 0;
                    object v;
                    if (usage.TryGetValue("input_tokens", out v) && v != null) input = Convert.ToInt64(v);
                    if (usage.TryGetValue("cached_input_tokens", out v) && v != null) cached = Convert.ToInt64(v);
                    if (usage.TryGetValue("output_tokens", out v) && v != null) output = Convert.ToInt64(v);
                    // Cached input is shown but not added to tokens. Input 40000, cached 30000 and
                    // output 2000 give tokens 42000 and "about 42k tokens (30k of them cached)".
                    tokens = input + output;
                    return "Finished. Used about " + ((input + output) / 1000) + "k tokens (" + (cached / 1000) + "k of them cached).";
                }
                return null;
            }
            catch { return Clip(line, 200); }
        }
    }
}
