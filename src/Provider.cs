namespace CyreVan.AISearch
{
    // One AI workstream: which command-line tool, its name, how to check it is there, how to
    // install it, and how to run it with a prompt.
    class Provider
    {
        public string Id;         // "claude" or "chatgpt"
        public string Label;      // the name people see: "Claude" or "ChatGPT"
        public string Plans;      // the plans the tool runs on
        public string Command;    // the program that runs from the command line
        public string InstallHelp;
        public string WingetId;   // for one-click install on Windows (official publisher id)
        /// <summary>
        /// Each entry is one full command line; {PROMPT}, {MODEL}, {MCPFILE} and the other braced
        /// names are placeholders filled in before launch.
        /// </summary>
        public string[] Args;     // command line per mode
        public string Exe;        // full path once found
        public bool SignedIn;
        public string Detail = "";

        public static Provider Claude()
        {
            Provider p = new Provider();
            p.Id = "claude";
            p.Label = "Claude";
            p.Command = "claude";
            p.Plans = "Pro, Max, Team or Enterprise plan";
            p.WingetId = "Anthropic.ClaudeCode";
            p.InstallHelp = "https://code.claude.com/docs/en/setup";
            // Only reading, search and AI Search's own tools are allowed.
            // Bash, PowerShell and the editing tools are turned off outright.
            p.Args = new string[] {
                "-p {PROMPT} --model {MODEL} --no-session-persistence --mcp-config {MCPFILE} --strict-mcp-config --output-format stream-json --verbose --allowedTools \"Read,Grep,Glob,WebSearch,WebFetch,mcp__aisearch__view_page,mcp__aisearch__lookup,mcp__aisearch__facts_note_codes,mcp__aisearch__write_section,mcp__aisearch__write_table,mcp__aisearch__save_facts,mcp__aisearch__finish_report,mcp__aisearch__find_text,mcp__aisearch__submittal_info,mcp__aisearch__submittal_item,mcp__aisearch__compliance_table,mcp__aisearch__finish_submittal,mcp__aisearch__substitution_request,mcp__aisearch__team_lists,mcp__aisearch__fetch_pdf\" --disallowedTools \"Bash,PowerShell,Write,Edit,MultiEdit,NotebookEdit,Task\"",
                "-p {PROMPT} --model {MODEL} --mcp-config {MCPFILE} --output-format stream-json --verbose --allowedTools \"Read,Grep,Glob,WebSearch,WebFetch,mcp__aisearch__view_page,mcp__aisearch__lookup,mcp__aisearch__facts_note_codes,mcp__aisearch__write_section,mcp__aisearch__write_table,mcp__aisearch__save_facts,mcp__aisearch__finish_report,mcp__aisearch__find_text,mcp__aisearch__submittal_info,mcp__aisearch__submittal_item,mcp__aisearch__compliance_table,mcp__aisearch__finish_submittal,mcp__aisearch__substitution_request,mcp__aisearch__team_lists,mcp__aisearch__fetch_pdf\" --disallowedTools \"Bash,PowerShell,Write,Edit,MultiEdit,NotebookEdit,Task\"" };
            // The values set above are defaults, and Overrides.Apply returns the provider that
            // callers actually use.
            return Overrides.Apply(p);
        }
        public static Provider Codex()
        {
            Provider p = new Provider();
            p.Id = "chatgpt";
            p.Label = "ChatGPT";
            p.Command = "codex";
            p.Plans = "Plus, Pro, Business, Edu or Enterprise plan";
            p.WingetId = "OpenAI.Codex";
            p.InstallHelp = "https://developers.openai.com/codex/cli";
            // ChatGPT runs without approval prompts in a read-only sandbox, with the job's
            // folder as its working folder (-C). The first command line also turns off apps,
            // remote plugins, the default plugin and bundled skills; the later ones give
            // fewer settings.
            p.Args = new string[] {
                "-c model_reasoning_effort={EFFORT} -c approval_policy=never -c features.apps=false -c features.remote_plugin=false -c plugins._default.enabled=false -c skills.bundled.enabled=false {MCPCODEX} {MCPCODEXTOOLS} --search exec --ephemeral --skip-git-repo-check --sandbox read-only --json -C {ROOT} -o {LASTMSG} -",
                "-c model_reasoning_effort={EFFORT} -c approval_policy=never {MCPCODEX} {MCPCODEXTOOLS} --search exec --ephemeral --skip-git-repo-check --sandbox read-only --json -C {ROOT} -o {LASTMSG} -",
                "-c model_reasoning_effort={EFFORT} -c approval_policy=never {MCPCODEX} exec --skip-git-repo-check --sandbox read-only --json -C {ROOT} -o {LASTMSG} -" };
            return Overrides.Apply(p);
        }
    }
}
