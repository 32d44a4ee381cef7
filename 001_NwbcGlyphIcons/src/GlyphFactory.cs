/*
 * Builds one shared catalog of the glyphs in an icon font, serves lookups by hex Unicode index and
 * by icon name, and keeps the catalog in step with the UI theme. GenerateGlyphModelCollection
 * clears the lookups and reads the font's metadata into the Font* properties. It then turns each
 * entry of the Normal Regular typeface's character map into a GlyphModel and awaits
 * GlyphsFromFile.MergeXMLtoGlyphModelCollectionFast. The lookup methods start a generation on
 * demand while State is GlyphsNotGenerated. The ABAP code lookup goes from code to name through
 * AbapIconCodeToName, then from name to model through IconNameToGlyphModel. The theme handler
 * rebuilds only when the theme moves into or out of the Belize/Quartz/Horizon group, then raises
 * MapChanged or ThemeChangedInMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util.trace;
using NwbcGlyphIcons.FileIO;
using System.Windows.Media;
using System.Windows;
using System.Collections.ObjectModel;
using NwbcThemes;



namespace NwbcGlyphIcons
{
    public class GlyphFactory
    {
        /// <summary>
        /// The single shared instance. The constructor has default private access, so callers reach
        /// the factory only through this field, and the lookup methods also generate through it.
        /// </summary>
        public static readonly GlyphFactory INSTANCE = new GlyphFactory();

        /// <summary>
        /// Theme recorded at construction or at the last handled theme change. The handler compares
        /// it with the current theme and ignores events in which the theme is unchanged.
        /// </summary>
        private static Theme _currentTheme;

        /// <summary>
        /// True while the current theme is Belize, Quartz or Horizon. Only a flip of this flag
        /// counts as a change of icon map and triggers a rebuild.
        /// </summary>
        private static bool _isBelizeOrQuartz;

        public static Task GeneratigTask;

        /// <summary>
        /// Starts as GlyphsNotGenerated, so the first lookup call starts a generation.
        /// </summary>
        private GlyphFactoryState _state = GlyphFactoryState.GlyphsNotGenerated;

        public event EventHandler GlyphFactoryStateChanged;
        public GlyphFactoryState State
        {
            get { return _state; }
            // Raises GlyphFactoryStateChanged only when the value actually differs, so assigning
            // the same state twice fires nothing.
            private set
            {
                if (value != _state)
                {
                    _state = value;
                    if (GlyphFactoryStateChanged != null) GlyphFactoryStateChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// GenerateGlyphModelCollection sets GlyphsGenerating before reading the font and sets
        /// GlyphsGenerated only after the XML merge. The lookups start a generation only from
        /// GlyphsNotGenerated.
        /// </summary>
        public enum GlyphFactoryState
        {
            GlyphsGenerating,
            GlyphsGenerated,
            GlyphsNotGenerated,
        }

        /// <summary>
        /// Subscribes through WeakEventManager, so the theme manager keeps only a weak reference to
        /// the handler. It creates every collection before any generation, so Init and the lookups
        /// never meet a null collection. It also records the current theme and its group, giving
        /// the first ThemeChanged event something to compare against.
        /// </summary>
        GlyphFactory()
        {
            //Delegate for theme change
            WeakEventManager<IThemeManager, EventArgs>.AddHandler(ThemeManagerFacade.Implementor, "ThemeChanged", ThemeManager_ThemeChanged);

            GlyphModelCollection = new ObservableCollection<GlyphModel>();
            FavoritesCollection = new ObservableCollection<GlyphModel>();
            TagsCollection = new ObservableCollection<GlyphTags>();
            CategoryCollection = new ObservableCollection<GlyphCategory>();
            ChangeLogCollection = new ObservableCollection<string>();
            GlyphCategoryDictionary = new Dictionary<string, int>();
            AbapIconCodeToName = new IconsMappingTable();
            IconNameToGlyphModel = new Dictionary<string, GlyphModel>();
            UnicodeIndexToGlyphModel = new Dictionary<string, GlyphModel>();
            // Uses the same three-theme test as the handler, so the two results are comparable.
            _isBelizeOrQuartz = ThemeManagerFacade.Implementor.IsBelizeTheCurrentTheme() ||
                                ThemeManagerFacade.Implementor.IsQuartzTheCurrentTheme() ||
                                ThemeManagerFacade.Implementor.IsHorizonTheCurrentTheme();
            _currentTheme = ThemeManagerFacade.Implementor.CurrentTheme;

            State = GlyphFactoryState.GlyphsNotGenerated;
        }

        /// <summary>
        /// Event that is fired after map has changed. Map change occurs after ThemeChanges event. 
        /// </summary>
        public static event EventHandler MapChanged;

        /// <summary>
        /// Event that is fired when the theme changed but the map stayed the same.
        /// </summary>
        public static event EventHandler ThemeChangedInMap;
        /// <summary>
        /// Delegate for The ThemeChanged event.
        /// If the theme family changed and the collection was already generated:
        /// 1. Re-Initialize map
        /// 2. Re-Generate collection
        /// 3. Fire event MapChanged
        /// Otherwise fire event ThemeChangedInMap
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ThemeManager_ThemeChanged(object sender, EventArgs e)
        {
            // The handler is async void, so no caller could observe an exception thrown here.
            // Every exception is caught and logged instead.
            try
            {
                var theme = ThemeManagerFacade.Implementor.CurrentTheme;

                // Group membership is taken at event time. The rebuild decision below compares it
                // with the stored flag, not with the theme object.
                var isBelizeOrQuartz = ThemeManagerFacade.Implementor.IsBelizeTheCurrentTheme() ||
                                       ThemeManagerFacade.Implementor.IsQuartzTheCurrentTheme() ||
                                       ThemeManagerFacade.Implementor.IsHorizonTheCurrentTheme();

                //If switching between "Icons" and the other two themes, regenerate the collection
                if (theme != _currentTheme)
                {
                    // The new theme is stored before any branch runs, so a repeated event for the
                    // same theme does nothing.
                    _currentTheme = theme;
                    if (GlyphModelCollection.Count == 0)
                    {
                        // Nothing generated yet, so only the family is recorded.
                        _isBelizeOrQuartz = isBelizeOrQuartz;
                    }
                    else if (isBelizeOrQuartz != _isBelizeOrQuartz)
                    {
                        // Empties the lookups before the flag changes. Between here and the end of
                        // the awaited generation, lookups see empty or partly filled collections.
                        Init();
                        // The flag is updated before the await. A second theme event that arrives
                        // during generation for the same group then takes the ThemeChangedInMap
                        // branch instead of starting another rebuild.
                        _isBelizeOrQuartz = isBelizeOrQuartz;
                        await GenerateGlyphModelCollection();
                        // Raised only after the awaited generation completes, with INSTANCE as
                        // sender, so listeners read the rebuilt collections.
                        if (null != MapChanged)
                        {
                            MapChanged(INSTANCE, new EventArgs());
                        }
                    }
                    else
                    {
                        // Same group, different theme, for example Belize to Quartz: the glyphs
                        // stay valid, so listeners learn only that the theme moved. A move such as
                        // Belize to a theme outside the group takes the rebuild branch instead.
                        if (null != ThemeChangedInMap)
                        {
                            ThemeChangedInMap(INSTANCE, new EventArgs());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Avoided potential AsyncVoid crash");
                
            }
        }

        /// <summary>
        /// Clears only the font-derived lookups and the tags. FavoritesCollection and
        /// AbapIconCodeToName are kept across regenerations.
        /// </summary>
        void Init()
        {
            IconNameToGlyphModel.Clear();
            GlyphModelCollection.Clear();
            GlyphCategoryDictionary.Clear();
            CategoryCollection.Clear();
            ChangeLogCollection.Clear();
            UnicodeIndexToGlyphModel.Clear();
            TagsCollection.Clear();
        }

        /// <summary>
        /// Collection of Icons Metadata
        /// </summary>
        public ObservableCollection<GlyphModel> GlyphModelCollection { get; set; }

        /// <summary>
        /// Collection of Icons Metadata, that defines Favorites Icons
        /// </summary>
        public ObservableCollection<GlyphModel> FavoritesCollection { get; set; }

        /// <summary>
        /// Mapping from file with icons
        /// </summary>
        public IconsMappingTable AbapIconCodeToName { get; set; }

        /// <summary>
        /// Mapping from icon name to GlyphModel
        /// </summary>
        public Dictionary<string, GlyphModel> IconNameToGlyphModel { get; set; }

        /// <summary>
        /// Mapping from hex Unicode index to GlyphModel
        /// </summary>
        public Dictionary<string, GlyphModel> UnicodeIndexToGlyphModel { get; set; }

        /// <summary>
        /// Collection of Tags 
        /// </summary>
        public ObservableCollection<GlyphTags> TagsCollection { get; set; }

        /// <summary>
        /// Collection of Categories 
        /// </summary>
        public ObservableCollection<GlyphCategory> CategoryCollection { get; set; }

        /// <summary>
        /// Changelog
        /// </summary>
        public ObservableCollection<string> ChangeLogCollection { get; set; }

        /// <summary>
        /// Returns false when FileIO yields no icon font family and true after the XML merge has
        /// been awaited. Along the way it clears the lookups, copies the TTFMetaData values into
        /// the Font* properties and adds one GlyphModel per character-map entry of the chosen
        /// typeface. Each GlyphModel gets the glyph name that TTFMetaData reports for its glyph
        /// index.
        /// </summary>
        public async Task<bool> GenerateGlyphModelCollection()
        {
            var fontFamily = FileIO.FileIO.GeitIconFontFamily();
            Init();
            State = GlyphFactoryState.GlyphsGenerating;
            if (fontFamily == null) return false;
            var FontInfo = new TTFMetaData();
            // Because of ConfigureAwait(false), the rest of the method may continue on a
            // thread-pool thread rather than the caller's context. That includes the additions to
            // the ObservableCollections.
            await FontInfo.Init(fontFamily).ConfigureAwait(false);
            GetFontInformation(FontInfo);
            
            
            if (fontFamily != null)
            {
                ICollection<Typeface> typefaces = fontFamily.GetTypefaces();
                if (typefaces != null)
                {
                    // k defaults to 0, so if no typeface is Normal style with a Regular face name,
                    // the first typeface is used. If several match, the last match wins. Example:
                    // typefaces [Bold, Normal/Regular, Italic] gives k = 1.
                    int k = 0;
                    for (int i = 0; i < typefaces.Count; i++)
                    {
                        var item = typefaces.ElementAt(i);
                        // FaceNames holds one name per language, so a match in any language
                        // selects the typeface.
                        foreach (var faceName in item.FaceNames)
                        {
                            #region Normal.Regular Glyphs
                            if (item.Style.ToString() == "Normal")
                            {
                                if (faceName.Value.ToString() == "Regular")
                                {
                                    k = i;
                                }
                            }
                            #endregion      
                        }
                    }
                    Typeface typeface = typefaces.ElementAt(k);
                    GlyphTypeface glyphTypeface = null;
                    // TryGetGlyphTypeface can leave glyphTypeface null. In that case no models are
                    // added, glyphCount becomes 0, and the merge still runs.
                    typeface.TryGetGlyphTypeface(out glyphTypeface);
                    if (glyphTypeface != null)
                    {
                        // CharacterToGlyphMap maps a Unicode code point to a glyph index. Two code
                        // points that share one glyph index produce two separate models.
                        foreach (KeyValuePair<int, ushort> mapEntry in glyphTypeface.CharacterToGlyphMap)
                        {
                            var glyphName = FontInfo.GetGlyphName(mapEntry.Value);
                            var glyphModel = new GlyphModel(glyphTypeface, mapEntry.Value, mapEntry.Key, glyphName,
                                fontFamily);
                            GlyphModelCollection.Add(glyphModel);
                            // The collection keeps every model, but the dictionary keeps only the
                            // first model for each UnicodeHex key. A later duplicate is skipped
                            // rather than throwing from Add.
                            if (!UnicodeIndexToGlyphModel.ContainsKey(glyphModel.UnicodeHex))
                                UnicodeIndexToGlyphModel.Add(glyphModel.UnicodeHex, glyphModel);
                        }
                    }
                    // Counts the font-derived models only, taken before the XML merge.
                    glyphCount = GlyphModelCollection.Count;
                }
                
                // State becomes GlyphsGenerated only after this awaited merge returns.
                await GlyphsFromFile.MergeXMLtoGlyphModelCollectionFast();
                State = GlyphFactoryState.GlyphsGenerated;


                return true;
            }
            return false;
        }

        /// <summary>
        /// Get Glyph Model by Abap Icon Code, e.g 016030
        /// </summary>
        /// <param name="AbapIconCode"></param>
        /// <returns></returns>
        public async Task<GlyphModel> GetGlyphModelByAbapIconCode(string AbapIconCode)
        {
            // Only GlyphsNotGenerated starts a generation. A call made while State is
            // GlyphsGenerating neither starts nor awaits one, and reads the lookups as they stand.
            if (State == GlyphFactoryState.GlyphsNotGenerated)
                await INSTANCE.GenerateGlyphModelCollection().ConfigureAwait(false);

            // An unknown code returns null without throwing. A known code resolves to a name, and
            // the name lookup decides the final result.
            if (AbapIconCodeToName.ContainsKey(AbapIconCode))
            {
                var AbapName = AbapIconCodeToName[AbapIconCode];
                return await GetGlyphModelByAbapName(AbapName);
            }
            return null;
        }

        /// <summary>
        /// Get Glyph Model by ABAP icon name, e.g. ICON_GENERATE
        /// </summary>
        /// <param name="AbapName"></param>
        /// <returns></returns>
        public async Task<GlyphModel> GetGlyphModelByAbapName(string AbapName)
        {
            if (State == GlyphFactoryState.GlyphsNotGenerated)
                await INSTANCE.GenerateGlyphModelCollection().ConfigureAwait(false);

            // IconNameToGlyphModel uses the default string comparer, so the name must match
            // exactly, including case.
            if (IconNameToGlyphModel.ContainsKey(AbapName))
                return IconNameToGlyphModel[AbapName];
            return null;
        }

        /// <summary>
        /// Get Glyph Model by hex Unicode Index
        /// </summary>
        /// <param name="unicodeIndex"></param>
        /// <returns></returns>
        public async Task<GlyphModel> GetGlyphModel(string unicodeIndex)
        {
            if (State == GlyphFactoryState.GlyphsNotGenerated)
                await INSTANCE.GenerateGlyphModelCollection().ConfigureAwait(false);

            // The key must equal a stored UnicodeHex exactly. The default comparer is ordinal, so
            // "e001" and "E001" are different keys.
            if (UnicodeIndexToGlyphModel.ContainsKey(unicodeIndex))
                return UnicodeIndexToGlyphModel[unicodeIndex];
            return null;
        }

        public async Task<GlyphModel> GetGlyphModel(int unicodeIndex)
        {
            // "X4" gives uppercase hex padded to at least four digits: 57345 gives "E001", 65
            // gives "0041" and 0x1F600 gives "1F600". A match is found only when the stored
            // UnicodeHex uses the same form.
            string unicodeHex = unicodeIndex.ToString("X4");

            if (State == GlyphFactoryState.GlyphsNotGenerated)
                await INSTANCE.GenerateGlyphModelCollection().ConfigureAwait(false);

            if (UnicodeIndexToGlyphModel.ContainsKey(unicodeHex))
                return UnicodeIndexToGlyphModel[unicodeHex];
            return null;
        }

        #region Properties

        /// <summary>
        /// Glyphs count
        /// </summary>
        public int GlyphCount
        {
            // Overwritten with the model count on each generation. The public setter lets callers
            // change it in between.
            get { return glyphCount; }
            set { glyphCount = value; }
        }

        /// <summary>
        /// Backgroud color property
        /// </summary>
        public SolidColorBrush BackgroundColor
        {
            get { return backgroundColor; }
            set { backgroundColor = value; }
        }

        /// <summary>
        /// Font version property
        /// </summary>
        public string FontVersion
        {
            get { return fontVersion; }
            set { fontVersion = value; }
        }

        /// <summary>
        /// Font Family property
        /// </summary>
        public string FontFamily
        {
            get { return fontFamily; }
            set { fontFamily = value; }
        }

        /// <summary>
        /// Font Number of glyphs
        /// </summary>
        public int FontNumberOfGlyphs
        {
            get { return fontNumberOfGlyphs; }
            set { fontNumberOfGlyphs = value; }
        }

        /// <summary>
        /// Font Face Name property
        /// </summary>
        public string FontFace
        {
            get { return fontFace; }
            set { fontFace = value; }
        }

        /// <summary>
        /// Font description
        /// </summary>
        public string FontDescription
        {
            get { return fontDescription; }
            set { fontDescription = value; }
        }

        /// <summary>
        /// Font copyright
        /// </summary>
        public string FontCopyright
        {
            get { return fontCopyright; }
            set { fontCopyright = value; }
        }

        /// <summary>
        /// Font  FontWin32FamilyNames
        /// </summary>
        public string FontWin32FamilyNames
        {
            get { return fontWin32FamilyNames; }
            set { fontWin32FamilyNames = value; }
        }

        /// <summary>
        /// Font FontWin32FaceNames
        /// </summary>
        public string FontWin32FaceNames
        {
            get { return fontWin32FaceNames; }
            set { fontWin32FaceNames = value; }
        }

        /// <summary>
        /// Font License
        /// </summary>
        public string FontLicense
        {
            get { return fontLicense; }
            set { fontLicense = value; }
        }

        /// <summary>
        /// Font BaseLine property
        /// </summary>
        public double FontBaseLine
        {
            get { return fontBaseLine; }
            set { fontBaseLine = value; }
        }

        /// <summary>
        /// Font CapsHeight property
        /// </summary>
        public double FontCapsHeight
        {
            get { return fontCapsHeight; }
            set { fontCapsHeight = value; }
        }

        /// <summary>
        /// Font Height property
        /// </summary>
        public double FontHeight
        {
            get { return fontHeight; }
            set { fontHeight = value; }
        }

        /// <summary>
        /// Font XHeigth property
        /// </summary>
        public double FontXHeight
        {
            get { return fontXHeight; }
            set { fontXHeight = value; }
        }

        /// <summary>
        /// Font Sample Text property
        /// </summary>
        public string FontSampleText
        {
            get { return fontSampleText; }
            set { fontSampleText = value; }
        }

        /// <summary>
        /// Font URI source
        /// </summary>
        public string FontURI
        {
            get { return fontURI; }
            set { fontURI = value; }
        }
        #endregion

        #region Remembers and Restores
        private int glyphCount;
        private SolidColorBrush backgroundColor;
        private string fontVersion;
        private string fontFamily;
        private int fontNumberOfGlyphs;
        private string fontFace;
        private string fontDescription;
        private string fontCopyright;
        private string fontWin32FamilyNames;
        private string fontWin32FaceNames;
        private string fontLicense;
        private double fontBaseLine;
        private double fontCapsHeight;
        private double fontHeight;
        private double fontXHeight;
        private string fontSampleText;
        private string fontURI;
        #endregion


        #region Fnt file handling
        /// <summary>
        /// Get Fnt file metadata
        /// </summary>
        /// <param name="fontInfo"></param>
        private void GetFontInformation(TTFMetaData fontInfo)
        {
            // Overwrites every metadata property except GlyphCount and BackgroundColor on each
            // generation, so after a theme-driven rebuild they describe the newly loaded font.
            FontVersion = fontInfo.FontVersionStr;
            FontFamily = fontInfo.FontFamilyName;
            FontNumberOfGlyphs = fontInfo.FontNumberOfGlyphs;
            FontFace = fontInfo.FontFace;
            FontDescription = fontInfo.FontDescription;
            FontCopyright = fontInfo.FontCopyright;
            FontURI = fontInfo.FontURI;
            FontWin32FamilyNames = fontInfo.FontWin32FamilyNames;
            FontWin32FaceNames = fontInfo.FontWin32FaceNames;
            FontLicense = fontInfo.FontLicense;
            FontBaseLine = fontInfo.FontBaseLine;
            FontCapsHeight = fontInfo.FontCapsHeight;
            FontHeight = fontInfo.FontHeight;
            FontXHeight = fontInfo.FontXHeight;
            FontSampleText = fontInfo.FontSampleText;
        }
        #endregion




        #region Filter Lists
        /// <summary>
        /// Consolidated glyph category dictionary
        /// </summary>
        public Dictionary<string, int> GlyphCategoryDictionary;
        #endregion


        #region Collections
        /// <summary>
        /// Tallies categories across the current GlyphModelCollection. Each icon adds one to each
        /// word of its Category, one to "All", and one to "ABAP" when its ABAPName differs from
        /// string.Empty, so "All" ends equal to the number of models. Counts add onto whatever
        /// CategoryCollection already holds; only Init empties it.
        /// </summary>
        public void GenerateCategoryCollection()
        {
            foreach (var icon in GlyphModelCollection)
            {
                AddToCategoryCollection(icon.Category);
                AddToCategoryCollection("All");

                if (icon.ABAPName != string.Empty)
                {
                    AddToCategoryCollection("ABAP");
                }
            }
        }

        /// <summary>
        /// Add to category collection a category name
        /// </summary>
        /// <param name="category"></param>
        public void AddToCategoryCollection(string category)
        {

            //Check Empty Strings
            //Check Tags conttaining more that 1 tag
            if (category == null)
            {
                // A null category is ignored. An empty string passes this check but yields one
                // empty item, which the whitespace test below skips.
                return;
            }

            // Splits on single spaces, so "Action  Edit" yields an empty item between the two
            // words, which is skipped. "Navigation Action" adds one to each of Navigation and
            // Action, and "Edit Edit" adds two to Edit.
            var categories = category.Trim().Split(' ');
            for (int i = 0; i < categories.Length; i++)
            {
                var item = categories[i];

                if (!string.IsNullOrWhiteSpace(item))
                {
                    // A linear search matching Name with ordinal, case-sensitive equality, so
                    // "edit" and "Edit" become separate categories.
                    var temp =
                        CategoryCollection.Where(that => that.Name == item)
                            .FirstOrDefault();

                    if (temp != null)
                    {
                        // An existing entry is updated in place and not re-added, so each name
                        // appears once in the collection.
                        temp.Count++;
                    }
                    else
                    {
                        var newCategory = new GlyphCategory();
                        newCategory.Name = item;
                        newCategory.Count = 1;
                        CategoryCollection.Add(newCategory);
                    }
                }
            }
        }

        /// <summary>
        /// Add to tags list a tag
        /// </summary>
        /// <param name="tag"></param>
        public void AddToTagsCollection(string tag)
        {
            // Unlike categories, the empty string also returns early here. A whitespace-only tag
            // passes, trims to "" and yields one empty item, which is skipped.
            if (string.IsNullOrEmpty(tag))
            {
                return;
            }

            // Tags follow the same rules as categories: one count per space-separated word, and
            // repeated words count again.
            var tags = tag.Trim().Split(' ');
            for (int i = 0; i < tags.Length; i++)
            {
                var item = tags[i];

                if (!string.IsNullOrWhiteSpace(item))
                {
                    // Tag names are matched exactly and case-sensitively. A different case creates
                    // a new GlyphTags entry with Count 1.
                    var temp =
                        TagsCollection.Where(that => that.Name == item)
                            .FirstOrDefault();

                    if (temp != null)
                    {
                        temp.Count++;
                    }
                    else
                    {
                        var newTag = new GlyphTags();
                        newTag.Name = item;
                        newTag.Count = 1;
                        TagsCollection.Add(newTag);
                    }
                }
            }
        }
        #endregion



    }
}
