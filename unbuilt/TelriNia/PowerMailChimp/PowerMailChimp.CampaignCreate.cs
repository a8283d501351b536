/*
 * Builds a flat map of parameters for creating a draft campaign, sends it through SendRequest and
 * returns the raw JSON reply. The five-argument CampaignCreate does all the work, and the two
 * shorter overloads pass null for the segmentation and type options. Every parameter name comes
 * from a StringTable lookup. Repeated groups (Facebook pages, analytics entries, segment
 * conditions) put a zero-based counter into the name so each key is distinct. The map is filled in
 * a fixed order: campaign type, general options, content chosen by its runtime type, segmentation,
 * then type-specific options.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using TelriNia.PowerMailChimp.Types.Campaign;
using TelriNia.PowerMailChimp.Types.Campaign.Content;
using TelriNia.PowerMailChimp.Types.Common;
using TelriNia.PowerMailChimp.Types.Utils;
using Support;
using Type = TelriNia.PowerMailChimp.Types.Campaign.Type;

namespace TelriNia.PowerMailChimp
{
    /// <summary>
    /// The PowerMailChimp Class
    /// </summary>
    public partial class PowerMailChimp
    {
        #region Campaign Methods

        /// <summary>
        /// Create a new draft campaign
        /// </summary>
        /// <param name="CampaignType">Campaign - choose a campaign type type for this campaign</param>
        /// <param name="Content">Campaign Content - the content of your campaign message</param>
        /// <param name="Options">Campaign Options - the settings for your campaign</param>
        /// <param name="SegmentOpts">Campaign Segmentation Options - set the segmentation rules for this campaign   </param>
        /// <param name="TypeOpts">Campaign Campaign-Type Specific Options - specific options for the selected campaign type</param>
        /// <returns>string</returns>
        public string CampaignCreate(Type CampaignType, Options Options, Base Content, SegmentOptions SegmentOpts, TypeOptions TypeOpts)
        {
            // The map starts with the campaign type, lowercased from the enum name. Later keys go
            // in with Dictionary.Add, which throws ArgumentException on a duplicate key, so every
            // key added below must be distinct. Options and Content are dereferenced with no null
            // check, so passing null for either throws NullReferenceException.
            Dictionary<string, string> dictCampaignCreate = new Dictionary<string, string>()
                {
                    {StringTable.ceab2d037cef52f64b0500280b58ab514(2417), CampaignType.ToString().ToLower()}
                };

            // set up the options
            if (Options.FacebookPost != null)
            {
                // An empty list is treated like null, so no page keys and no comments key are
                // sent.
                if (Options.FacebookPost.Count > 0)
                {
                    //set up the facebook page
                    int count = 0;
                    // Each page ID gets its own indexed key. For example, pages "A" and "B" give
                    // prefix+"0"+suffix → "A" and prefix+"1"+suffix → "B".
                    foreach (string facebookPostPageID in Options.FacebookPost)
                    {
                        // The counter keeps these keys distinct even when two entries hold the
                        // same page ID.
                        dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(3686) + count + StringTable.ceab2d037cef52f64b0500280b58ab514(1233), facebookPostPageID);
                        count++;
                    }
                    // The comments flag is sent only when at least one page is listed. A null
                    // FacebookComments sends the fixed default from the table instead.
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(3731), Options.FacebookComments == null ? StringTable.ceab2d037cef52f64b0500280b58ab514(2073) : Options.FacebookComments.Value.ToString().ToLower());
                }
            }
               
            // These five values are added as they are, with no null or empty check.
            dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(3772), Options.ListID);
            dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(3805), Options.Subject);
            dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(3838), Options.FromEmail);
            dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(3877), Options.FromName);
            dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(3914), Options.ToName);

            // Zero means "not set" for each of these IDs, so the key is left out. Any non-zero
            // value, negative included, is sent as its decimal text.
            if (Options.TemplateID != 0)
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(3947), Options.TemplateID.ToString());

            if (Options.GalleryTemplateID != 0)
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(3988), Options.GalleryTemplateID.ToString());

            if (Options.BaseTemplateID != 0)
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4045), Options.BaseTemplateID.ToString());

            if (Options.FolderID != 0)
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4096), Options.FolderID.ToString());

            // When Tracking is set, all three flags are sent lowercased. When it is null, only the
            // first two keys get fixed defaults and the third key is not sent.
            if (Options.Tracking != null)
            {
                Tracking tracking = new Tracking();
                tracking = Options.Tracking;
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4133), tracking.Opens.ToString().ToLower());
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4182), tracking.HtmlClicks.ToString().ToLower());
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4243), tracking.TextClicks.ToString().ToLower());
            }
            else
            {
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4133), StringTable.ceab2d037cef52f64b0500280b58ab514(2031));
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4182), StringTable.ceab2d037cef52f64b0500280b58ab514(2073));
            }

            // A null, empty or whitespace-only title is left out. Otherwise the title is trimmed
            // before it is sent.
            if (!String.IsNullOrWhiteSpace(Options.Title))
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4304), Options.Title.Trim());

            // The same null-to-default pattern as Authenticate is used below for inline CSS, text
            // generation, auto-tweet and timewarp. Each of those keys is always sent, never left
            // out.
            dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4333), Options.Authenticate == null ? StringTable.ceab2d037cef52f64b0500280b58ab514(2031) : Options.Authenticate.ToString().ToLower());

            // Each analytics entry becomes one key made from the counter and the entry's own key,
            // for example prefix+"0"+middle+"google"+suffix for the first entry. The entry's value
            // is the parameter value.
            Dictionary<string, string> analytics = Options.Analytics;
            if (analytics != null) 
            { 
                int InCounter = 0; 
                foreach (KeyValuePair<string, string> InDict in analytics )
                {
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4376) + InCounter + StringTable.ceab2d037cef52f64b0500280b58ab514(4415) +InDict.Key+ StringTable.ceab2d037cef52f64b0500280b58ab514(1233), InDict.Value );
            
                    InCounter++; 
                }
            }

            // sets autofooter options
            if (Options.AutoFooter != null)
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4420), Options.AutoFooter.ToString().ToLower());

            // sets inline css options
            dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4461), Options.InlineCss == null ? StringTable.ceab2d037cef52f64b0500280b58ab514(2031) : Options.InlineCss.ToString().ToLower());

            // generate text options
            dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4500), Options.GenerateText == null ? StringTable.ceab2d037cef52f64b0500280b58ab514(2031) : Options.GenerateText.ToString().ToLower());

            // set automatic tweeting service for campaign
            dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4545), Options.AutoTweet == null ? StringTable.ceab2d037cef52f64b0500280b58ab514(2031) : Options.AutoTweet.ToString().ToLower());

            // set timewarp setting for time insensitive campains
            dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4584), Options.Timewarp == null ? StringTable.ceab2d037cef52f64b0500280b58ab514(2031) : Options.Timewarp.ToString().ToLower());

            // Unlike the options around it, Ecomm360 and AutoFooter are left out entirely when
            // null instead of falling back to a default.
            if (Options.Ecomm360 != null)
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4619), Options.Ecomm360.ToString().ToLower());

            // add the content options
            if (Content.GetType() == System.Type.GetType(StringTable.ceab2d037cef52f64b0500280b58ab514(4654)))
            {
                // The match is on the exact runtime type, so a subclass of the named type does not
                // match. If Type.GetType cannot resolve the name it returns null and the branch is
                // skipped. If Content matches none of the four types, no content keys are added.
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4765), Content.Text);
            }
            else if (Content.GetType() == System.Type.GetType(StringTable.ceab2d037cef52f64b0500280b58ab514(4792)))
            {
                // Reached only when the runtime type equals the second looked-up type, so this
                // cast cannot fail.
                Archive archive = (Archive)Content;
                if (!String.IsNullOrWhiteSpace(archive.ARCHIVE))
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4909), archive.ARCHIVE);

                // ArchiveType is sent as its ToString text, not lowercased like the option flags.
                if (archive.ArchiveType != null)
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4942), archive.ArchiveType.ToString());
            }
            else if (Content.GetType() == System.Type.GetType(StringTable.ceab2d037cef52f64b0500280b58ab514(4985)))
            {
                Html html = (Html)Content;

                // Any mix of HTML, URL and text can be sent together, and each is skipped when
                // blank.
                if (!String.IsNullOrWhiteSpace(html.HTML))
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5096), html.HTML);

                if (!String.IsNullOrWhiteSpace(html.Url))
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5123), html.Url);

                // This reuses the text key from the first content branch. The branches exclude
                // each other, so the key is added at most once.
                if (!String.IsNullOrWhiteSpace(html.Text))
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(4765), html.Text);
            }
            else if (Content.GetType() == System.Type.GetType(StringTable.ceab2d037cef52f64b0500280b58ab514(5148)))
            {
                // Each template section is sent under its own key and left out when blank.
                Template template = (Template)Content;

                if (!String.IsNullOrWhiteSpace(template.Main))
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5267), template.Main);

                if (!String.IsNullOrWhiteSpace(template.Header))
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5304), template.Header);

                if (!String.IsNullOrWhiteSpace(template.Footer))
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5345), template.Footer);

                if (!String.IsNullOrWhiteSpace(template.HeaderImage))
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5386), template.HeaderImage);

                if (!String.IsNullOrWhiteSpace(template.SideColumn))
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5437), template.SideColumn);
            }

            // add the segmnetation options
            if (SegmentOpts != null)
            {
                // Only SegmentMatch.All picks the first value. Every other Match value falls
                // through to the second.
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5486), SegmentOpts.Match == SegmentMatch.All ? StringTable.ceab2d037cef52f64b0500280b58ab514(5532) : StringTable.ceab2d037cef52f64b0500280b58ab514(5525));
                int count = 0;
           
                // Conditions may be null. The match mode is then still sent, but no conditions
                // are.
                if (SegmentOpts.Conditions != null) 
                {
                    foreach (SegmentCondition segCondition in SegmentOpts.Conditions)
                    {
                        // Condition n produces keys of the form prefix+n+suffix. The field name
                        // has a fixed string put in front of it before it is sent.
                        dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5539) + count + StringTable.ceab2d037cef52f64b0500280b58ab514(5590), StringTable.ceab2d037cef52f64b0500280b58ab514(5607) + segCondition.Field);
                        // Op and Value are sent as they are, with no blank check.
                        dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5539) + count + StringTable.ceab2d037cef52f64b0500280b58ab514(5628), segCondition.Op);
                        dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5539) + count + StringTable.ceab2d037cef52f64b0500280b58ab514(5639), segCondition.Value);

                        // Extra is optional and is added only when it is not blank, so a condition
                        // yields three or four keys.
                        if (!String.IsNullOrWhiteSpace(segCondition.Extra))
                            dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5539) + count + StringTable.ceab2d037cef52f64b0500280b58ab514(5656), segCondition.Extra);

                        // The counter advances once per condition, so the second condition uses
                        // index 1 in all of its keys.
                        count++;
                    }
                }
            }

            // add the type options
            if (TypeOpts != null)
            {
                // Every key in this block except the split-test A/B pairs, the offset time and the
                // date merge is always sent once TypeOpts is non-null. Null or blank values fall
                // back to fixed defaults.
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5673), TypeOpts.Url);
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5702), TypeOpts.Schedule == null ? StringTable.ceab2d037cef52f64b0500280b58ab514(5741) : TypeOpts.Schedule.ToString().ToLower());
                // The hour, weekday and monthday fall back when null, empty or whitespace. Weekday
                // and monthday share one default value.
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5752), String.IsNullOrWhiteSpace(TypeOpts.ScheduleHour) ? StringTable.ceab2d037cef52f64b0500280b58ab514(5801) : TypeOpts.ScheduleHour);
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5804), String.IsNullOrWhiteSpace(TypeOpts.ScheduleWeekday) ? StringTable.ceab2d037cef52f64b0500280b58ab514(5859) : TypeOpts.ScheduleWeekday);
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5862), String.IsNullOrWhiteSpace(TypeOpts.ScheduleMonthday) ? StringTable.ceab2d037cef52f64b0500280b58ab514(5859) : TypeOpts.ScheduleMonthday);
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5919), TypeOpts.SplitTest.ToString().ToLower());
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(5962), TypeOpts.PickWinner.ToString().ToLower());
                // WaitUnits and SplitSize are nullable. Null sends a fixed default, and otherwise
                // the number is sent as its decimal text.
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6007), TypeOpts.WaitUnits == null ? StringTable.ceab2d037cef52f64b0500280b58ab514(6050) : TypeOpts.WaitUnits.Value.ToString());
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6061), TypeOpts.SplitSize == null ? StringTable.ceab2d037cef52f64b0500280b58ab514(6104) : TypeOpts.SplitSize.Value.ToString());
  
                // The lowercased SplitTest text is compared with a fixed value. The two from-name
                // and from-email pairs are added only when it matches.
                if (TypeOpts.SplitTest.ToString().ToLower() == StringTable.ceab2d037cef52f64b0500280b58ab514(6109))
                {
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6128), TypeOpts.FromNameA);
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6173), TypeOpts.FromNameB);
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6218), TypeOpts.FromEmailA);
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6265), TypeOpts.FromEmailB);
                }

                // A second fixed value for SplitTest adds the two subject lines instead.
                if (TypeOpts.SplitTest.ToString().ToLower() == StringTable.ceab2d037cef52f64b0500280b58ab514(6312))
                {
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6327), TypeOpts.SubjectA);
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6368), TypeOpts.SubjectB);
                }

                // OffsetUnits and OffsetDir are always sent lowercased. OffsetTime is sent only
                // when it is greater than zero, so zero and negative values leave the key out.
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6409), TypeOpts.OffsetUnits.ToString().ToLower());

                if (TypeOpts.OffsetTime > 0)
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6456), TypeOpts.OffsetTime.ToString());

                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6501), TypeOpts.OffsetDir.ToString().ToLower());
                // A null Event sends a fixed default. Otherwise the enum's ToString text is sent
                // as it is.
                dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6544), TypeOpts.Event == null ? StringTable.ceab2d037cef52f64b0500280b58ab514(6577) : TypeOpts.Event.Value.ToString());
                // For the two listed event values, the date merge field is required: it is
                // lowercased without a null check, so a null EventDatemerge throws
                // NullReferenceException here.
                if (TypeOpts.Event != null && (TypeOpts.Event.Value.ToString() == StringTable.ceab2d037cef52f64b0500280b58ab514(6590) ||

                TypeOpts.Event.Value.ToString() == StringTable.ceab2d037cef52f64b0500280b58ab514(6599)))
                    dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6612), TypeOpts.EventDatemerge.ToLower());
                else
                {
                    // For any other event, or no event, the date merge field is optional and is
                    // sent lowercased only when it is not blank.
                    if (!String.IsNullOrWhiteSpace(TypeOpts.EventDatemerge))
                        dictCampaignCreate.Add(StringTable.ceab2d037cef52f64b0500280b58ab514(6612), TypeOpts.EventDatemerge.ToLower());
                }
            }
            
            // The method name comes from the table. The reply is returned as the raw JSON string,
            // unparsed.
            string jsonResult = SendRequest(StringTable.ceab2d037cef52f64b0500280b58ab514(6665), dictCampaignCreate);

            return jsonResult;
        }

        /// <summary>
        /// Create a new draft campaign
        /// </summary>
        /// <param name="CampaignType">Campaign - choose a campaign type type for this campaign</param>
        /// <param name="Content">Campaign Content - the content of your campaign message</param>
        /// <param name="Options">Campaign Options - the settings for your campaign</param>
        /// <param name="SegmentOpts">Campaign Segmentation Options - set the segmentation rules for this campaign   </param>
        /// <returns>string</returns>
        public string CampaignCreate(Type CampaignType, Options Options, Base Content, SegmentOptions SegmentOpts)
        {
            // Leaves out type-specific options by passing null, which skips that whole block.
            return CampaignCreate(CampaignType, Options, Content, SegmentOpts, null);
        }

        /// <summary>
        /// Create a new draft campaign
        /// </summary>
        /// <param name="CampaignType">Campaign - choose a campaign type type for this campaign</param>
        /// <param name="Content">Campaign Content - the content of your campaign message</param>
        /// <param name="Options">Campaign Options - the settings for your campaign</param>
        /// <returns>string</returns>
        public string CampaignCreate(Type CampaignType, Options Options, Base Content)
        {
            // Leaves out both segmentation and type-specific options, so only the campaign type,
            // options and content are sent.
            return CampaignCreate(CampaignType, Options, Content, null, null);
        }

        #endregion Campaign Methods
    }
}
