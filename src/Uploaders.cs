/*
 * Drives a browser context through posting one job to one of seven sites with Playwright, and
 * returns the link of the new post. UploadAsync opens a page and wraps the caller's pause so that
 * each pause first dumps the page's form markup. It then dispatches by platform name to a per-site
 * routine, and dumps again before rethrowing any failure other than cancellation. Each site
 * routine fills the form with shared helpers (Find, Optional, TypeInto, AttachFiles, Caption) and
 * hands control to the user through the pause before submitting. All but the Discord and Pixiv
 * routines notice from the URL or the button state when the user already submitted by hand, and go
 * straight to reading the link.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Playwright;

namespace Gutterfly;

public static partial class Uploaders
{
	/// <summary>
	/// Playwright timeouts in milliseconds: Short for controls that may never appear, Normal as the
	/// page default, and Long for uploads and for the page change after submitting.
	/// </summary>
	const int Short = 5000, Normal = 30000, Long = 180000;

    public static async Task<string> UploadAsync(string platform, IBrowserContext context, Job job, string destination, Pause userPause)
    {
        var page = await context.NewPageAsync();
        // Sets the wait for every action that has no Timeout of its own; Find and the explicit
        // options override it.
        page.SetDefaultTimeout(Normal);
        // Each site routine gets this wrapper instead of userPause, so the page is dumped just
        // before the user is asked to look at it; both arguments are passed through unchanged.
        var pause = new Pause(async (message, always) =>
        {
            await Dump(page, platform, "pause");
            await userPause(message, always);
        });
        string link;
        try
        {
            link = platform switch
            {
                "Discord" => await Discord(page, job, destination, pause),
                "Reddit" => await Reddit(page, job, destination, pause),
                "DeviantArt" => await DeviantArt(page, job, pause),
                "X" => await X(page, job, pause),
                "E-Hentai" => await EHentai(page, job, destination, pause),
                "Bluesky" => await Bluesky(page, job, pause),
                "Pixiv" => await Pixiv(page, job, pause),
                _ => throw new ArgumentException("Unknown platform " + platform),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is let through without a dump. Every other failure, including an
            // unknown platform, writes a "failed" dump and rethrows the original exception. On
            // this path the page is not closed, unlike on success.
            await Dump(page, platform, "failed");
            throw;
        }
        await page.CloseAsync();
        return link;
    }

    /// <summary>Splits a list that holds more than <paramref name="max"/> items into groups of similar size.</summary>
    public static List<string[]> SplitEvenly(IReadOnlyList<string> items, int max)
    {
        // A non-positive max, or a list that already fits, gives one group holding all items. An
        // empty list with a positive max therefore gives one empty group rather than none.
        if (max <= 0 || items.Count <= max)
        {
            return [[.. items]];
        }
        // The groups differ in size by one item at most, the larger ones last.
        int groups = (items.Count + max - 1) / max, quotient = items.Count / groups, remainder = items.Count % groups;
        var split = new List<string[]>();
        for (int index = 0, skip = 0; index < groups; index++)
        {
            // The last remainder groups, those with index at or above groups - remainder, take one
            // extra item, so the sizes add up to items.Count exactly.
            int size = quotient + (index >= groups - remainder ? 1 : 0);
            // skip counts the items that earlier groups took, so the groups are consecutive and
            // keep the input order.
            split.Add([.. items.Skip(skip).Take(size)]);
            skip += size;
        }
        return split;
    }

    /// <summary>Writes a page's form and button markup to the data folder, for understanding a site or a change in its markup.</summary>
    static async Task Dump(IPage page, string platform, string reason)
    {
        // A failing script, a closed page or a write error is swallowed, so a dump never replaces
        // the exception or the pause it was taken for.
        try
        {
            // The folder is created on first use; the file name joins the platform, the local time
            // to the second and the reason.
            string folder = Path.Combine(Settings.DataDir, "debug");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, $"{platform}-{DateTime.Now:yyyyMMdd-HHmmss}-{reason}.txt");
            // The script walks the document and, recursively, every open shadow root. For each
            // form control or ARIA control it builds one line of path, tag, set attributes, radio
            // or checkbox value, disabled flag and up to 40 characters of text, joined by " | ".
            // filter(Boolean) drops absent attributes and the empty top-level path, and shadow
            // content gets a path such as " >> host#id". Only the last 3000 lines are kept, after
            // the page URL on the first line.
            string report = await page.EvaluateAsync<string>(@"() => {
            const out = [];
            const walk = (root, path) => {
                for (const el of root.querySelectorAll('*')) {
                    const tag = el.tagName.toLowerCase();
                    if (el.matches('input,button,textarea,select,[contenteditable=""true""],[role=""tab""],[role=""textbox""],[role=""button""],[role=""radio""],[role=""checkbox""],[role=""switch""]')) {
                        const a = n => el.getAttribute(n) ? n + '=' + el.getAttribute(n) : null;
                        const choice = ['radio', 'checkbox'].includes(el.type) ? a('value') : null;
                        out.push([path, tag, a('id'), a('name'), a('type'), a('role'), a('data-testid'), a('aria-label'),
                            a('placeholder'), a('accept'), a('multiple') !== null || el.multiple ? 'multiple' : null, choice,
                            el.disabled ? 'disabled' : null, a('data-select-value'),
                            (el.innerText || '').trim().replace(/\s+/g, ' ').slice(0, 40)].filter(Boolean).join(' | '));
                    }
                    if (el.shadowRoot) walk(el.shadowRoot, path + ' >> ' + tag + (el.id ? '#' + el.id : ''));
                }
            };
            walk(document, '');
            return location.href + '\n' + out.slice(-3000).join('\n');
        }");
            File.WriteAllText(file, report);
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException or IOException) { }
    }

    /// <summary>An element that may show up or not, among several the site uses.</summary>
    static async Task<ILocator> Find(IPage page, int timeout, params string[] selectors)
    {
        // Chaining with Or matches any of the selectors. First then takes the earliest match in
        // document order, whichever selector it came from.
        var locator = page.Locator(selectors[0]);
        foreach (var selector in selectors.Skip(1))
        {
            locator = locator.Or(page.Locator(selector));
        }
        locator = locator.First;
        // Waits until that element is visible and throws TimeoutException after the given
        // milliseconds; inside Optional that turns into a skipped step.
        await locator.WaitForAsync(new() { Timeout = timeout });
        return locator;
    }

    /// <summary>A step the site may skip depending on context; failing it is not an error.</summary>
    static async Task Optional(Func<Task> step)
    {
        // Only Playwright and timeout errors are swallowed; InvalidOperationException and
        // cancellation still propagate. A step that fails halfway leaves on the page whatever it
        // already did.
        try { await step(); }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { }
    }

    /// <summary>
    /// An empty list skips the input altogether; otherwise every file is set at once on the first
    /// input the selector matches.
    /// </summary>
    static Task AttachFiles(IPage page, IReadOnlyList<string> files, string selector = "input[type='file']") =>
        files.Count == 0 ? Task.CompletedTask : page.Locator(selector).First.SetInputFilesAsync(files);

    static void RequireImages(Job job, string site)
    {
        // Thrown before any navigation, so a site that needs a picture fails at once with a
        // message naming it.
        if (job.Images.Count == 0) { throw new InvalidOperationException(site + " needs at least one image."); }
    }

    /// <summary>Puts text in a field without the browser retyping it.</summary>
    static async Task TypeInto(IPage page, ILocator editor, string text)
    {
        // The click focuses the editor; InsertTextAsync then adds the whole string as one text
        // insertion, without per-key events.
        await editor.ClickAsync();
        await page.Keyboard.InsertTextAsync(text);
    }

    static string Caption(Job job, bool hashtags)
    {
        // With hashtags, each tag loses its spaces and gains a "#", so tags "blue sky" and "cat"
        // give "#bluesky #cat". Empty parts are dropped before joining, so a job with only a title
        // gives just the title, with no stray newlines.
        string tags = hashtags ? string.Join(" ", job.Tags.Select(tag => "#" + tag.Replace(" ", ""))) : "";
        return string.Join("\n", new[] { job.Title, job.Description, tags }.Where(text => text.Length > 0));
    }

    static async Task<string?> Href(IPage page, string selector, int timeout)
    {
        try
        {
            var link = page.Locator(selector).First;
            // Waits only for the link to be in the DOM, so a hidden or off-screen link still
            // counts. The href property read in the page is an absolute URL even when the
            // attribute is relative.
            await link.WaitForAsync(new() { Timeout = timeout, State = WaitForSelectorState.Attached });
            return await link.EvaluateAsync<string>("a => a.href");
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException)
        {
            // Null means no link within the timeout; PostLink then falls back to the profile.
            return null;
        }
    }


    static async Task<string> Discord(IPage page, Job job, string channelUrl, Pause pause)
    {
        // The destination is the channel page, and the returned link is that URL with the new
        // message's id appended.
        await page.GotoAsync(channelUrl);
        var box = await Find(page, Normal, "div[role='textbox'][data-slate-editor='true']", "div[role='textbox']");
        // Records the id of the last message before sending, so the wait after Enter can tell a
        // new message from the old last one. An empty channel gives an empty string.
        string before = await page.EvaluateAsync<string>("() => [...document.querySelectorAll(\"li[id^='chat-messages-']\")].pop()?.id ?? ''");
        await page.WaitForTimeoutAsync(2_500);  // A late page scroll steals the paste away.
        if (job.Images.Count > 0)
        {
            // SetInputFilesAsync only works on a file input, so a hidden one is added to the page;
            // it turns the image paths into File objects for the paste event below and is removed
            // there.
            await page.EvaluateAsync(@"() => {
                const input = document.createElement('input');
                input.type = 'file'; input.multiple = true; input.id = 'gutterfly-files'; input.style.display = 'none';
                document.body.appendChild(input);
            }");
            await page.Locator("#gutterfly-files").SetInputFilesAsync(job.Images);
            // Discord reads pasted images as uploads.
            await box.EvaluateAsync(@"box => {
                const input = document.getElementById('gutterfly-files');
                const data = new DataTransfer();
                for (const file of input.files) data.items.add(file);
                input.remove();
                box.focus();
                box.dispatchEvent(new ClipboardEvent('paste', { clipboardData: data, bubbles: true, cancelable: true }));
            }");
            // Gives the composer a moment with the pasted files before the caption goes in.
            await page.WaitForTimeoutAsync(2_000);
        }
        // The caption has no hashtags here: title and description only.
        await TypeInto(page, box, Caption(job, false));
        await pause("Discord: check the message in the browser, then continue.");
        await box.PressAsync("Enter");
        // Images show up earlier, as the inline preview, so an attachment is what ends the wait.
        await page.WaitForFunctionAsync(
            "([before, needsAttachment]) => {\n            const last = [...document.querySelectorAll(\"li[id^='chat-messages-']\")].pop();\n            return !!last && last.id !== before && (!needsAttachment\n                || !!last.querySelector(\"a[href*='/attachments/'], img[src*='/attachments/'], [class*='imageWrapper']\"));\n        }",
            new object[] { before, job.Images.Count > 0 },
            new() { Timeout = Long });
        // The new last message's element id ends in the message id after its last dash. For
        // "chat-messages-A-B" the link is channelUrl + "/B", with any trailing slash on channelUrl
        // removed first.
        await page.WaitForTimeoutAsync(1_500);
        string id = await page.EvaluateAsync<string>("() => [...document.querySelectorAll(\"li[id^='chat-messages-']\")].pop()?.id ?? ''");
        return channelUrl.TrimEnd('/') + "/" + id.Split('-').Last();
    }

    static async Task<string> Reddit(IPage page, Job job, string subreddit, Pause pause)
    {
        // A flair follows a pipe: "name|Flair".
        var parts = subreddit.Split('|', 2, StringSplitOptions.TrimEntries);
        // "art | OC" gives subreddit "art" and flair "OC": only the first pipe splits and both
        // parts are trimmed. Without a pipe the flair is empty.
        string flair = parts.Length > 1 ? parts[1] : "";
        subreddit = SubredditName(parts[0]);

        // The submit form opens on the image tab when there are images, and on the text tab
        // otherwise.
        await page.GotoAsync("https://www.reddit.com/r/" + subreddit + "/submit?type=" + (job.Images.Count > 0 ? "IMAGE" : "TEXT"));
        // Either the plain title textarea or the one inside the custom title element, whichever
        // shows first.
        await (await Find(page, Normal, "textarea[name='title']", "faceplate-textarea-input[name='title'] textarea")).FillAsync(job.Title);

        await RedditImages(page, job);
        if (flair.Length > 0 || job.Mature)
        {
            // The NSFW switch sits in the flair dialog, beside the flairs.
            await Optional(async () =>
            {
                // Everything here sits in one Optional, so a missing flair button, or a flair that
                // no option contains, skips the rest, including the NSFW switch and Apply.
                await page.Locator("#reddit-post-flair-button").ClickAsync(new() { Timeout = Short });
                if (flair.Length > 0) {
                    // As in RedditFlairsAsync, a missing "View all" button is not an error.
                    await Optional(() => page.Locator("#view-all-flairs-button").ClickAsync(new() { Timeout = 1_500 }));
                    // HasText matches a substring, ignoring case, so "OC" picks the first option
                    // whose text merely contains it.
                    var option = page.Locator("r-post-flairs-modal faceplate-radio-input")
                        .Filter(new() { HasText = flair }).First;
                    await option.ClickAsync(new() { Timeout = Short });
                }
                if (job.Mature) {
                    // The selector only matches a switch that is enabled and not yet on, so a post
                    // already marked NSFW is left as it is rather than toggled off.
                    await Optional(() => page.Locator("faceplate-switch-input[name='isNsfw']:not([disabled]):not([aria-checked='true'])").ClickAsync(new() { Timeout = 1_500 }));
                }
                await page.Locator("#post-flair-modal-apply-button").ClickAsync(new() { Timeout = Short });
            });
        }
        if (job.Description.Length > 0) {
            await Optional(async () =>
            {
                // A form with neither editor leaves the post without body text, and no error is
                // raised.
                var editor = await Find(page, Short, "shreddit-composer div[contenteditable='true']", "div[contenteditable='true'][name='body']");
                await TypeInto(page, editor, job.Description);
            });
        }

		await pause("Reddit r/" + subreddit + ": check flair / NSFW, then click Continue here (or click Post yourself, then Continue).");

		// A /comments/ URL means the user posted during the pause, so the submit button is not
		// searched for.
		if (!page.Url.Contains("/comments/"))
		{
			// The submit button starts disabled and syncs from the editor a moment after each edit.
			var send = await Find(page, Long, "#inner-post-submit-button:not([disabled])", "r-post-form-submit-button button:not([disabled])");
			await send.ClickAsync();
		}
		// Both paths end here, and the post page's URL is the returned link.
		await page.WaitForURLAsync(new Regex("/comments/"), new() { Timeout = Long });
		return page.Url;
	}

	/// <summary>The subreddit's own name, whichever of name, r/name or URL it was given as.</summary>
	public static string SubredditName(string text) =>
		Regex.Match(text.Trim(), @"(?:r/)?([^/?#\s]+)/?$").Groups[1].Value;

	/// <summary>A subreddit's flair names, in the order its own menu shows.</summary>
	public static async Task<List<string>> RedditFlairsAsync(IBrowserContext context, string subreddit)
	{
		// Opens its own page in the given context; the finally block closes it whatever happens.
		var page = await context.NewPageAsync();
		try
		{
			await page.GotoAsync("https://www.reddit.com/r/" + subreddit + "/submit?type=TEXT");
			// The flairs are listed once the flair dialog is opened.
			await Optional(() => page.Locator("#reddit-post-flair-button").ClickAsync(new() { Timeout = 15_000 }));
			await Optional(() => page.Locator("#view-all-flairs-button").ClickAsync(new() { Timeout = 1_500 }));
			await page.WaitForTimeoutAsync(500);
			// The "no flair" entry is excluded, and each option's text has its whitespace runs
			// collapsed and is trimmed.
			string[] names = await page.Locator("r-post-flairs-modal faceplate-radio-input:not(#post-flair-radio-input-no-flair)")
				.EvaluateAllAsync<string[]>("els => els.map(e => e.textContent.replace(/\\s+/g, ' ').trim())");
			// Blank names and repeats are dropped.
			return names.Where(n => n.Length > 0).Distinct().ToList();
		}
		finally { await page.CloseAsync(); }
	}

	/// <summary>The images reach the server through the form's own file input.</summary>
	static async Task RedditImages(IPage page, Job job)
    {
        if (job.Images.Count == 0) { return; }
        // One form keeps its file input inside the media field, the other in the toolbar's image button.
        var gallery = page.Locator("r-post-media-input").First;
        // visible stays false when the media field does not show within Short, since Optional
        // swallows the timeout; the toolbar's input is then used.
        bool visible = false;
        await Optional(async () =>
        {
            await gallery.WaitForAsync(new() { Timeout = Short });
            visible = true;
        });
        var input = visible ? gallery.Locator("input[type='file']").First
              : page.Locator("post-composer-toolbar-button-image input[type='file']").First;
        // All images go through one call on the chosen input.
        await input.SetInputFilesAsync(job.Images);
    }

    async static Task<string> DeviantArt(IPage page, Job job, Pause pause)
    {
        // Studio imports only the first image. The draft this creates is found by name and opened,
        // filled in and submitted, and the deviation's /art/ URL is returned.
        RequireImages(job, "DeviantArt");
        await page.GotoAsync("https://www.deviantart.com/studio");
        var import = page.Locator("input[type='file']").First;
        // The import input only has to be attached, not visible. Its aria-label is kept to tell it
        // apart from the editor's file input later.
        await import.WaitForAsync(new() { State = WaitForSelectorState.Attached });
        string? importLabel = await import.GetAttributeAsync("aria-label");

        // A draft is named after its image, with spaces, underscores and dashes taken as alike.
        string stem = Path.GetFileNameWithoutExtension(job.Images[0]);
        // For "my cat_01", Regex.Escape gives "my\ cat_01". Each run of escaped spaces,
        // underscores and dashes becomes [\s_-]+, giving "my[\s_-]+cat[\s_-]+01", which matches a
        // button reading "my-cat 01".
        var escapedStem = Regex.Replace(Regex.Escape(stem), @"(\\ |_|-)+", @"[\s_-]+");
        // Anchored at both ends and case-insensitive, so a draft whose name only starts with the
        // stem does not count.
        var draft = page.Locator("button").Filter(new() { HasTextRegex = new(@"^\s*" + escapedStem + @"\s*$", RegexOptions.IgnoreCase) });
        await page.WaitForTimeoutAsync(2_000);  // The drafts list loads a moment after the page.
        
        // Checked before importing: an existing match would end the wait below at once, and the
        // Edit button found after it would belong to the old draft.
        if (await draft.CountAsync() > 0) {
            throw new InvalidOperationException("A DeviantArt draft named \"" + stem + "\" already exists. Delete or publish it first: Gutterfly finds its new draft by name.");
        }
        await import.SetInputFilesAsync(job.Images[0]);

        // Up to Long for the new draft's button to appear once the import is done.
        await draft.First.WaitForAsync(new() { Timeout = Long });
        // Escape closes whatever the upload opened.
        await page.Keyboard.PressAsync("Escape");
        await Optional(() => page.Locator("button[aria-label='Fermer'], button[aria-label='Close']").First.ClickAsync(new() { Timeout = 1_500 }));

        // The draft's own Edit button is found by walking up from its row.
        await draft.First.Locator("xpath=ancestor::*[.//button[@type='button'][normalize-space()='Modifier' or normalize-space()='Edit']][1]")
            .Locator("xpath=.//button[@type='button'][normalize-space()='Modifier' or normalize-space()='Edit']")
            .First.EvaluateAsync("button => button.click()");

        // The title field is matched by name, or by "tit" in its placeholder or label in any case,
        // which fits both "title" and "titre".
        await (await Find(page, Normal, "input[name='title']", "input[placeholder*='tit' i]", "input[aria-label*='tit' i]", "textarea[placeholder*='tit' i]")).FillAsync(job.Title);
        if (job.Images.Count > 1)
        {
            // The editor's own file input takes the rest; the import input is not it.
            await Optional(async () =>
            {
                var more = page.Locator("input[type='file']").Last;
                // When the last file input still has the import input's aria-label, the extra
                // images are not set; a timeout reading the label skips them too.
                if (await more.GetAttributeAsync("aria-label", new() { Timeout = Short }) != importLabel)
                {
                    await more.SetInputFilesAsync(job.Images.Skip(1));
                }
            });
        }

        await Optional(async () =>
        {
            // The tag field is the first text input after the AI flag's hidden input.
            var tagInput = page.Locator("xpath=(//input[@name='isAiGenerated']/following::input[not(@type) or @type='text'])[1]");
            await tagInput.WaitForAsync(new() { Timeout = Short });
            // Each tag is entered without spaces and committed with Enter, one at a time.
            foreach (string tag in job.Tags)
            {
                await tagInput.FillAsync(tag.Replace(" ", ""));
                await tagInput.PressAsync("Enter");
            }
        });
        if (job.Description.Length > 0)
        {
            await Optional(async () =>
            {
                var editor = await Find(page, Short, "div[role='textbox']", ".ProseMirror", "div[contenteditable='true']");
                await TypeInto(page, editor, job.Description);
            });
        }

        // An AI-generated work drops the no-AI opt-out.
        if (job.AiGenerated)
        {
            await Optional(async () =>
            {
                var noAi = page.Locator("input[name='noai']");
                // Clicked only while checked, so the opt-out is never turned back on.
                if (await noAi.IsCheckedAsync(new() { Timeout = Short }))
                {
                    await noAi.EvaluateAsync("box => box.click()");
                }
            });
        }

        // `matureContent` and `isAiGenerated` are inputs hidden behind styled switches.
        foreach ((bool on, string name) in new[] { (job.Mature, "matureContent"), (job.AiGenerated, "isAiGenerated") })
        {
            // Flags that are off are not touched, so a switch already on in the draft stays on.
            if (on)
            {
                await Optional(async () =>
                {
                    var box = page.Locator("input[name='" + name + "']");
                    // The DOM click flips the hidden checkbox only while it is still unchecked.
                    if (!await box.IsCheckedAsync(new() { Timeout = Short }))
                    {
                        await box.EvaluateAsync("box => box.click()");
                    }
                });
            }
        }

        await pause($"DeviantArt: check that all {job.Images.Count} image(s), the tags and the mature / AI flags are there " +
            "(add what is missing), then click Continue here (or publish it yourself, then Continue).");

        // Submitting needs the image uploaded and every required field filled in; the header has an enabled "Submit" too, and leads back to the browse list.
        if (!page.Url.Contains("/art/"))
        {
            // Waits up to Long for an enabled button. Publier and Soumettre cover the French
            // labels, and only the first two selectors exclude the header button by id.
            var submit = await Find(page, Long,
                "button:has-text('Submit'):not([disabled]):not(#site-header-submit-button)",
                "button:has-text('Publier'):not([disabled]):not(#site-header-submit-button)",
                "button:has-text('Soumettre'):not([disabled])");
            await submit.ClickAsync();
        }
        // The /art/ URL, reached by either path, is the returned link.
        await page.WaitForURLAsync(new Regex("/art/"), new() { Timeout = Long });
        return page.Url;
    }


    async static Task<string> X(IPage page, Job job, Pause pause)
    {
        // More than four images fails before navigation; the message names the count and the max
        // per post setting.
        if (job.Images.Count > 4) { throw new InvalidOperationException($"X takes 4 images per post, this one has {job.Images.Count}. Set max / post to 4."); }

        await page.GotoAsync("https://x.com/compose/post");
        var box = await Find(page, Normal, "[data-testid='tweetTextarea_0']");
        await AttachFiles(page, job.Images, "input[data-testid='fileInput']");
        // The caption carries the hashtags, and a space follows the last of them.
        await TypeInto(page, box, Caption(job, true) + " ");
        // Waits up to 90 seconds for as many remove buttons as images. A timeout is ignored and
        // the flow goes on to the pause.
        if (job.Images.Count > 0)
        {
            // Each uploaded image gets its own remove button.
            await Optional(() => page.WaitForFunctionAsync("count => document.querySelectorAll(\"button[aria-label='Remove media']\").length >= count",
                job.Images.Count, new() { Timeout = 90_000 }));
        }
        await Optional(() => page.GetByRole(AriaRole.Button, new() { Name = "Refuse non-essential cookies" })
            .ClickAsync(new() { Timeout = 1_500 }));

        await pause("X: check the post in the browser, then click Continue here (or post it yourself, then Continue).");

        // Leaving the compose URL during the pause means the user posted, so the link is read at
        // once.
        if (!page.Url.Contains("/compose/post")) { return await XLink(page, job); }
        var send = await Find(page, Long, "[data-testid='tweetButton']:not([aria-disabled='true']):not([disabled])");
        // The button must be enabled, and a further 1.5 seconds pass before the DOM click.
        await page.WaitForTimeoutAsync(1_500);
        await send.EvaluateAsync("button => button.click()");
        // The compose page closing after the click is taken as the sign the post went out.
        await page.WaitForURLAsync(url => !url.Contains("/compose/post"), new() { Timeout = Long });
        return await XLink(page, job);
    }

    /// <summary>The new post's link, from the confirmation toast or else from the profile's posts.</summary>
    static Task<string> XLink(IPage page, Job job) => PostLink(page, job, "X",
        "[data-testid='toast'] a[href*='/status/']", "a[data-testid='AppTabBar_Profile_Link']", "article", "a[href*='/status/']");

    /// <summary>The new post's link, from the confirmation toast or else from the profile's posts.</summary>
    static Task<string> BlueskyLink(IPage page, Job job) => PostLink(page, job, "Bluesky",
        "[role='alert'] a[href*='/post/']", "a[aria-label='Profile'][href*='/profile/']", "[data-testid^='feedItem-by-']", "a[href*='/post/']");

    /// <summary>
    /// A site's new post link: the confirmation's link to it, or else the first post on the
    /// profile that carries the title.
    /// </summary>
    static async Task<string> PostLink(IPage page, Job job, string site, string toastLink, string profileLink, string posts, string postLink)
    {
        // Gives the confirmation toast 15 seconds to show a link; its href is returned as is.
        string? link = await Href(page, toastLink, 15_000);
        if (link != null) { return link; }

        // Without a toast the profile link is needed; when that is missing too, the method throws,
        // since nothing shows the post was made.
        string profile = await Href(page, profileLink, Short)
            ?? throw new InvalidOperationException(site + ": the post could not be confirmed.");

        // The profile opens in this same page, and posts are matched with ExactTitle. For the
        // title "Sunset", a post reading "Sunset2" is skipped but "Sunset 2" still matches, since
        // only a digit right after the title rules a post out.
        await page.GotoAsync(profile);
        // The first post with the title counts, taken from the profile's posts as they appear on
        // the page.
        var post = page.Locator(posts).Filter(new() { HasTextRegex = ExactTitle(job) }).First;

        // Each attempt waits 10 seconds. Attempts 0, 1 and 2 reload the profile on timeout and
        // attempt 3 throws, so at most four waits and three reloads happen.
        for (int attempt = 0; ; attempt++)
        {
            try { await post.WaitForAsync(new() { Timeout = 10_000 }); break; }
            catch (TimeoutException) when (attempt < 3) { await page.ReloadAsync(); }
            catch (TimeoutException) { throw new InvalidOperationException(site + ": the post does not show on your profile, so it was probably not sent."); }
        }
        // The first post link inside the matched item, as an absolute URL.
        return await post.Locator(postLink).First.EvaluateAsync<string>("a => a.href");
    }

    /// <summary>The title, and not a longer one that only adds digits to it.</summary>
    static Regex ExactTitle(Job job) => new(Regex.Escape(job.Title) + @"(?!\d)");
    static async Task<string> Bluesky(IPage page, Job job, Pause pause)
    {
        // The caption, hashtags included, goes into the composer escaped as the text query
        // parameter.
        await page.GotoAsync("https://bsky.app/intent/compose?text=" + Uri.EscapeDataString(Caption(job, true)));
        // The media button goes by either name.
        var gallery = await Find(page, Normal, "[data-testid='openGalleryBtn']", "[data-testid='openMediaBtn']");
        if (job.Images.Count > 0)
        {
            // The click opens a native file chooser, which is caught and filled in place of an
            // input element.
            var chooser = await page.RunAndWaitForFileChooserAsync(() => gallery.ClickAsync());
            await chooser.SetFilesAsync(job.Images);
        }
        // The post's language is set to English unless it already is.
        await Optional(async () =>
        {
            var language = page.Locator("[data-testid='selectLangBtn']");
            // A button already reading English or anglais is left alone.
            if (Regex.IsMatch(await language.InnerTextAsync(new() { Timeout = Short }), @"english|anglais", RegexOptions.IgnoreCase)) { return; }
            await language.ClickAsync(new() { Timeout = Short });
            // On failure, Escape closes the open menu and the error is rethrown for the enclosing
            // Optional to swallow, so the post keeps its language.
            try
            {
                var menuEntry = page.Locator("[role='menuitemradio'], [role='menuitemcheckbox'], [role='menuitem'], [role='option']")
                    .Filter(new() { HasTextRegex = new(@"^\s*(english|anglais)", RegexOptions.IgnoreCase) }).First;
                await menuEntry.ClickAsync(new() { Timeout = Short });
            }
            catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { await page.Keyboard.PressAsync("Escape"); throw; }
        });
        // Marking a post sensitive goes through the labels, offered only when pictures are attached.
        if (job.Mature && job.Images.Count > 0)
        {
            await Optional(async () =>
            {
                var labels = page.Locator("[data-testid='labelsBtn']")
                    .Or(page.Locator("button, [role='button']").Filter(new() { HasTextRegex = new(@"^\s*(Étiquettes|Labels|Content warnings?)\s*$", RegexOptions.IgnoreCase) })).First;
                await labels.ClickAsync(new() { Timeout = 15_000});

                var dialog = page.Locator("[role='dialog']").Last;  // The labels dialog is the last one opened.
                // The third checkbox is the adult label.
                var adult = dialog.Locator("[role='checkbox']").Nth(2);
                await adult.WaitForAsync(new() { Timeout = Short });
                // Clicked only when not already checked, so the label is never turned off.
                if (await adult.GetAttributeAsync("aria-checked") != "true") { await adult.ClickAsync(); }
                // The dialog's last button is clicked to leave it.
                await dialog.Locator("button, [role='button']").Last.ClickAsync(new() { Timeout = Short });
            });
        }

        await pause("Bluesky: check the post (language, Adult label), then click Continue here (or post it yourself, then Continue).");

        // The publish button is disabled until the post has content.
        if (await page.Locator("[data-testid='composerPublishBtn']:not([aria-disabled='true']):not([disabled])").CountAsync() > 0)
        {
            // An enabled button means the user has not posted. Otherwise the click is skipped and
            // the wait below covers a post sent by hand.
            await page.Locator("[data-testid='composerPublishBtn']:not([aria-disabled='true']):not([disabled])").First.EvaluateAsync("button => button.click()");
        }
        // Waits up to ten minutes for the language, media and publish controls all to leave the
        // page.
        await page.WaitForFunctionAsync("() => !document.querySelector(\"[data-testid='selectLangBtn'], [data-testid='openMediaBtn'], [data-testid='composerPublishBtn']\")",
            null, new() { Timeout = 600_000 });
        await page.WaitForTimeoutAsync(1_500);
        return await BlueskyLink(page, job);
    }

    async static Task<string> Pixiv(IPage page, Job job, Pause pause)
    {
        RequireImages(job, "Pixiv");
        await page.GotoAsync("https://www.pixiv.net/illustration/create");
        // Images go into the first file input on the page.
        await AttachFiles(page, job.Images);
        // Up to Long for the title field, which is looked for only after the files are set.
        await (await Find(page, Long, "input[name='title']", "input[placeholder*='title' i]")).FillAsync(job.Title);
        await Optional(() => page.Locator("textarea[name='comment'], textarea[name='caption']").First
            .FillAsync(job.Description, new() { Timeout = Short }));
        await Optional(async () =>
        {
            var tagInput = await Find(page, Short, "input[name='tag']", "input[placeholder*='tag' i]");
            foreach (string tag in job.Tags.Take(10))  // Pixiv keeps ten tags per illustration.
            {
                await tagInput.FillAsync(tag);
                await tagInput.PressAsync("Enter");
            }
        });
        string rating = job.Mature ? "r18" : "general";        // matureness
        string ai = job.AiGenerated ? "aiGenerated" : "notAiGenerated";  // AI generated or not
        // Force skips Playwright's actionability checks, so hidden radios can still be checked.
        // Each radio is picked by its form name and value.
        await Optional(() => page.Locator("input[name='xRestrict'][value='" + rating + "']").CheckAsync(new() { Force = true, Timeout = Short }));
        await Optional(() => page.Locator("input[name='aiType'][value='" + ai + "']").CheckAsync(new() { Force = true, Timeout = Short }));

        await pause("Pixiv: check age rating, AI flag and the other required fields, then continue.");
        // Waits up to Long for an enabled submit button.
        var submit = await Find(page, Long, "button[type='submit']:not([disabled])");
        await submit.ClickAsync();
        // An artworks path, "complete" or illust_id in the URL counts as success, and that URL is
        // returned.
        await page.WaitForURLAsync(new Regex("/artworks/|complete|illust_id="), new() { Timeout = Long });
        return page.Url;
    }



    static async Task<string> EHentai(IPage page, Job job, string category, Pause pause)
    {
        RequireImages(job, "E-Hentai");
        await page.GotoAsync("https://upload.e-hentai.org/managegallery?act=new");
        await page.Locator("#gname_en").FillAsync(job.Title);

        if (category.Length > 0)
        {
            // The category comes from destination and is chosen by its visible label; an unknown
            // label is skipped by Optional.
            await Optional(() => page.Locator("#category").SelectOptionAsync(new SelectOptionValue { Label = category.Trim() }, new() { Timeout = Short }));
        }
        // Unlike the category, this checkbox and the fields below are not optional, so a missing
        // element fails the job.
        if (job.AiGenerated) { await page.Locator("#aigen").CheckAsync(); }
        // The gallery's description appears on its page, above the images.
        if (job.Description.Length > 0) { await page.Locator("#ulcomment").FillAsync(job.Description); }

        // uploads the pages, then shows the reordering screen
        await page.Locator("#tos").CheckAsync();
        // All images go in one call; the upload button then sends them.
        await page.Locator("#uploadfiles").SetInputFilesAsync(job.Images);
        await page.Locator("#uploadbutton").ClickAsync();

        // Waits up to ten minutes for the publish button to become enabled, then hands over to the
        // user.
        var publish = await Find(page, 600_000, "#publishbutton:not([disabled])");
        await pause("E-Hentai: check the pages and their order, then click Continue to publish (or publish it yourself, then Continue). Tags are added on the gallery page.");
        if (await publish.IsVisibleAsync())  // Gone means the gallery was already published by hand.
        {
            await publish.ClickAsync();
            // Waits for the page after publishing to load, so the returned URL is that page's.
            await page.WaitForLoadStateAsync();
        }
        return page.Url;
    }
}
