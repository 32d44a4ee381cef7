/*
 * Holds one font glyph with its editable metadata and per-theme colors for WPF binding. The
 * constructor derives the index, character and hex fields from the typeface index and Unicode
 * code, leaves most metadata strings empty and presets eight colors. Each color setter stores the
 * color, rebuilds its RGB value and raises notices for the color and its brush name. Each brush
 * getter lazily creates one SolidColorBrush and syncs it on read. ThemedForegroundBrush chooses
 * among those brushes by the current theme id, and NotifyThemeChanged makes bindings re-read it.
 */
using NwbcGlyphIcons.Helper;
using NwbcThemes;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace NwbcGlyphIcons
{
	/// <summary>
	/// Represents a glyph from a FontFamily file, shown with Unicode code 
	/// </summary>
	public class GlyphModel : BindableBase
	{
        /// <summary>
        /// The index fills Index, Indices, Header and Footer alike, and glyphName becomes Name;
        /// BidiMode, ForeBackgroundMode and the other flags keep their defaults.
        /// </summary>
        public GlyphModel(GlyphTypeface gt, ushort index, int code, string glyphName, FontFamily fontfamily)
		{
            this.FontFamily = fontfamily;
			this.GlyphTypeFace = gt;
			this.Index = index; //index inside file	
			this.Indices = index.ToString(); //index inside file	
			this.Header = index.ToString(); //index inside file	
			this.Footer = index.ToString(); //index inside file	
			this.Name = glyphName; //glyph name ["Name" prop in file]			
			this.Code = code; //Unicode integer code			
			// ConvertFromUtf32 gives a one-char string for a code up to 0xFFFF and a surrogate
			// pair above it, e.g. 0x1F600; a surrogate value such as 0xD800, a negative code or
			// one above 0x10FFFF makes it throw.
			this.Character = Char.ConvertFromUtf32( code ); //Char visualization in string format						
			// X4 pads to at least four upper-case hex digits: 0xE001 gives E001, 65 gives 0041,
			// and 0x1F600 gives 1F600.
			this.UnicodeHex = code.ToString( "X4"); //Unicode in hex format			
			this.Tags = ""; //tags list				
			this.Alias = ""; //alias
			this.ABAPName = "";
			this.ABAPShortName = "";
			this.WDAName = "";
			this.WDA = "";
			this.Category = "";
			this.BIDI = FileIO.GlyphsFromFile.BIDINumberStrtoStr("1");//default to no mirror
			this.WDABIDI = FileIO.GlyphsFromFile.WDABIDINumberStrtoStr("1");//default to no mirror			
			this.LayerType = "Default";
			this.Sizing = "normal";
            // Set through the property, so the compound image flag is switched off as well.
            this.Status = GlyphStatus.Simple;            
            this.ModificationDate = DateTime.MinValue;
			// The four normal colors start as the same gray (102,102,102); each goes through its
			// setter, which also builds its RGB value.
			this.LightColor = Color.FromRgb(102,102,102);
			this.DarkColor = Color.FromRgb(102,102,102);
			this.LightPressedColor = Color.FromRgb(102,102,102);
			this.DarkPressedColor = Color.FromRgb(102,102,102);

			// High-contrast defaults are black for the white variants and white for the black
			// variants.
			this.HcWhiteColor = Color.FromRgb(0,0,0);
			this.HcBlackColor = Color.FromRgb(255,255,255);
			this.HcWhitePressedColor = Color.FromRgb(0,0,0);
			this.HcBlackPressedColor = Color.FromRgb(255,255,255);			
		}

		#region Properties definition


		/// <summary>
		/// Backing fields start as default(Color), but the constructor replaces each one.
		/// </summary>
		private Color _lightColor = new Color();
		public Color LightColor
		{
			get { return _lightColor; }
			// Notifies on every set, even for an unchanged color, and raises the brush name before
			// the color name; the brush re-syncs when that binding reads it. LightRGB is rebuilt
			// but raises no notice of its own.
			set
			{				
				_lightColor = value;
				LightRGB = new ColorToRGB(value);
				RaisePropertyChanged("LightColorBrush");
				RaisePropertyChanged("LightColor");
			}
		}
		/// <summary>
		/// Replaced on each LightColor set; assigning it directly leaves LightColor unchanged.
		/// </summary>
		public ColorToRGB LightRGB { get; set; }


		private Color _darkColor = new Color();
		public Color DarkColor
		{
			get { return _darkColor; }
			// DarkColor, the two pressed colors and the four high-contrast colors follow the same
			// pattern as LightColor.
			set
			{
				_darkColor = value;
				DarkRGB = new ColorToRGB(value);
				RaisePropertyChanged("DarkColorBrush");
				RaisePropertyChanged("DarkColor");
			}
		}
		public ColorToRGB DarkRGB { get; set; }


		private Color _lightPressedColor = new Color();
		public Color LightPressedColor
		{
			get { return _lightPressedColor; }
			set
			{
				_lightPressedColor = value;
				LightPressedRGB = new ColorToRGB(value);
				RaisePropertyChanged("LightPressedColorBrush");
				RaisePropertyChanged("LightPressedColor");
			}
		}
		public ColorToRGB LightPressedRGB { get; set; }


		private Color _darkPressedColor = new Color();
		public Color DarkPressedColor
		{
			get { return _darkPressedColor; }
			set
			{
				_darkPressedColor = value;
				DarkPressedRGB = new ColorToRGB(value);
				RaisePropertyChanged("DarkPressedColorBrush");
				RaisePropertyChanged("DarkPressedColor");
			}
		}
		public ColorToRGB DarkPressedRGB { get; set; }


		private Color _hCWhiteColor = new Color();
		public Color HcWhiteColor
		{
			get { return _hCWhiteColor; }
			set
			{
				_hCWhiteColor = value;
				// The high-contrast RGB properties keep the spelling RBG and are declared further
				// down.
				HCWhiteRBG = new ColorToRGB(value);
				RaisePropertyChanged("HcWhiteColorBrush");
				RaisePropertyChanged("HcWhiteColor");
			}
		}


		private Color _hCBlackColor = new Color();
		public Color HcBlackColor
		{
			get { return _hCBlackColor; }
			set
			{
				_hCBlackColor = value;
				HCBlackRBG = new ColorToRGB(value);
				RaisePropertyChanged("HcBlackColorBrush");
				RaisePropertyChanged("HcBlackColor");
			}
		}


		private Color _hCWhitePressedColor = new Color();
		public Color HcWhitePressedColor
		{
			get { return _hCWhitePressedColor; }
			set
			{
				_hCWhitePressedColor = value;
				HcWhitePressedRBG = new ColorToRGB(value);
				RaisePropertyChanged("HcWhitePressedColorBrush");
				RaisePropertyChanged("HcWhitePressedColor");
			}
		}


		private Color _hCBlackPressedColor = new Color();
		public Color HcBlackPressedColor
		{
			get { return _hCBlackPressedColor; }
			set
			{
				_hCBlackPressedColor = value;
				HcBlackPressedRBG = new ColorToRGB(value);
				RaisePropertyChanged("HcBlackPressedColorBrush");
				RaisePropertyChanged("HcBlackPressedColor");
			}
		}
		/// <summary>
		/// Built by the pressed high-contrast setters, from the constructor's defaults until those
		/// colors change.
		/// </summary>
		public ColorToRGB HcBlackPressedRBG { get; set; }
		public ColorToRGB HcWhitePressedRBG { get; set; }


		/// <summary>
		/// Built on first read from the current color and reused afterwards; a later read copies a
		/// changed color into the same brush, so a binding keeps one brush instance rather than
		/// getting a new one per color change.
		/// </summary>
		SolidColorBrush _lightColorBrush = null;
		public SolidColorBrush LightColorBrush
		{
			get
			{
                if (_lightColorBrush == null) {
                    _lightColorBrush = new SolidColorBrush(_lightColor);
                }
                else if (_lightColorBrush.Color != _lightColor) {
                    _lightColorBrush.Color = _lightColor;
                }
				return _lightColorBrush;
			}			
		}

		/// <summary>
		/// Recomputed on each read through LightColorBrush, which also syncs the brush; the field
		/// keeps only the last result. No change notice is raised under this name. For the default
		/// gray the string is #FF666666.
		/// </summary>
		string _lightColorBrushToString;
		public string LightColorBrushToString
		{
			get
			{
				_lightColorBrushToString = this.LightColorBrush.ToString();
				return _lightColorBrushToString;
			}
		}

		/// <summary>
		/// Every other brush repeats this lazy create-and-sync logic with its own color field.
		/// </summary>
		SolidColorBrush _darkColorBrush = null;
		public SolidColorBrush DarkColorBrush
		{
			get
			{
                if (_darkColorBrush == null) {
                    _darkColorBrush = new SolidColorBrush(_darkColor);
                }
                else if (_darkColorBrush.Color != _darkColor) {
                    _darkColorBrush.Color = _darkColor;
                }
				return _darkColorBrush;
			}			
		}

		string _darkColorBrushToString;
		public string DarkColorBrushToString
		{
			get
			{
				_darkColorBrushToString = this.DarkColorBrush.ToString();
				return _darkColorBrushToString;
			}
		}


		SolidColorBrush _lightPressedColorBrush = null;
		public SolidColorBrush LightPressedColorBrush
		{
			get
			{
                if (_lightPressedColorBrush == null) {
                    _lightPressedColorBrush = new SolidColorBrush(_lightPressedColor);
                }
                else if (_lightPressedColorBrush.Color != _lightPressedColor) {
                    _lightPressedColorBrush.Color = _lightPressedColor;
                }
				return _lightPressedColorBrush;
			}			
		}

		string _lightPressedColorBrushToString;
		public string LightPressedColorBrushToString
		{
			get
			{
				_lightPressedColorBrushToString = this.LightPressedColorBrush.ToString();
				return _lightPressedColorBrushToString;
			}
		}

		SolidColorBrush _darkPressedColorBrush = null;
		public SolidColorBrush DarkPressedColorBrush
		{
			get
			{
                if (_darkPressedColorBrush == null) {
                    _darkPressedColorBrush = new SolidColorBrush(_darkPressedColor);
                }
                else if (_darkPressedColorBrush.Color != _darkPressedColor) {
                    _darkPressedColorBrush.Color = _darkPressedColor;
                }
				return _darkPressedColorBrush;
			}			
		}

		string _darkPressedColorBrushToString;
		public string DarkPressedColorBrushToString
		{
			get
			{
				_darkPressedColorBrushToString = this.DarkPressedColorBrush.ToString();
				return _darkPressedColorBrushToString;
			}
		}
		
		SolidColorBrush _hCWhiteColorBrush = null;
		public SolidColorBrush HcWhiteColorBrush
		{
			get
			{
                if (_hCWhiteColorBrush == null) {
                    _hCWhiteColorBrush = new SolidColorBrush(_hCWhiteColor);
                }
                else if (_hCWhiteColorBrush.Color != _hCWhiteColor) {
                    _hCWhiteColorBrush.Color = _hCWhiteColor;
                }
				return _hCWhiteColorBrush;
			}			
		}

		string _hCWhiteColorBrushToString;
		public string HcWhiteColorBrushToString
		{
			get
			{
				_hCWhiteColorBrushToString = this.HcWhiteColorBrush.ToString();
				return _hCWhiteColorBrushToString;
			}
		}

		SolidColorBrush _hCBlackColorBrush = null;
		public SolidColorBrush HcBlackColorBrush
		{
			get
			{
                if (_hCBlackColorBrush == null) {
                    _hCBlackColorBrush = new SolidColorBrush(_hCBlackColor);
                }
                else if (_hCBlackColorBrush.Color != _hCBlackColor) {
                    _hCBlackColorBrush.Color = _hCBlackColor;
                }
				return _hCBlackColorBrush;
			}			
		}

		string _hCBlackColorBrushToString;
		public string HcBlackColorBrushToString
		{
			get
			{
				_hCBlackColorBrushToString = this.HcBlackColorBrush.ToString();
				return _hCBlackColorBrushToString;
			}
		}

		SolidColorBrush _hCWhitePressedColorBrush = null;
		public SolidColorBrush HcWhitePressedColorBrush
		{
			get
			{
                if (_hCWhitePressedColorBrush == null) {
                    _hCWhitePressedColorBrush = new SolidColorBrush(_hCWhitePressedColor);
                }
                else if (_hCWhitePressedColorBrush.Color != _hCWhitePressedColor) {
                    _hCWhitePressedColorBrush.Color = _hCWhitePressedColor;
                }
				return _hCWhitePressedColorBrush;
			}			
		}

		string _hCWhitePressedColorBrushToString;
		public string HcWhitePressedColorBrushToString
		{
			get
			{
				_hCWhitePressedColorBrushToString = this.HcWhitePressedColorBrush.ToString();
				return _hCWhitePressedColorBrushToString;
			}
		}

		SolidColorBrush _hCBlackPressedColorBrush = null;
		public SolidColorBrush HcBlackPressedColorBrush
		{
			get
			{
                if (_hCBlackPressedColorBrush == null) {
                    _hCBlackPressedColorBrush = new SolidColorBrush(_hCBlackPressedColor);
                }
                else if (_hCBlackPressedColorBrush.Color != _hCBlackPressedColor) {
                    _hCBlackPressedColorBrush.Color = _hCBlackPressedColor;
                }
				return _hCBlackPressedColorBrush;
			}			
		}

		string _hCBlackPressedColorBrushToString;
		public string HcBlackPressedColorBrushToString
		{
			get
			{
				_hCBlackPressedColorBrushToString = this.HcBlackPressedColorBrush.ToString();
				return _hCBlackPressedColorBrushToString;
			}
		}

        /// <summary>
        /// The constructor leaves this at the enum's default value, and the setter raises no change
        /// notice.
        /// </summary>
        private BidiMode _bidiMode;

		public BidiMode BidiMode
		{
			get { return _bidiMode; }
			set { _bidiMode = value; }
		}

		/// <summary>
		/// Built by the HcWhiteColor and HcBlackColor setters.
		/// </summary>
		public ColorToRGB HCWhiteRBG { get; set; }
		public ColorToRGB HCBlackRBG { get; set; }

		/// <summary>
		/// return correct brush according to theme
		/// </summary>
		public SolidColorBrush ThemedForegroundBrush
		{
			// A BackendTheme is first replaced by its BaseTheme. Ids are then tested in order: the
			// Belize and QuartzLight ids give LightColorBrush, the three high-contrast black ids
			// give HcBlackColorBrush, the two high-contrast white ids give HcWhiteColorBrush, the
			// QuartzDark id gives DarkColorBrush, and any other id falls back to LightColorBrush.
			// Pressed brushes are never returned here.
			get
			{
				Theme myTheme = ThemeManagerFacade.Implementor.CurrentTheme;
				if (myTheme is BackendTheme)
				{
					myTheme = (myTheme as BackendTheme).BaseTheme;
				}

                if ( myTheme.ThemeId.Equals( ThemeManagerFacade.Implementor.GetThemeBelizeId( ) ) ||
                    //Belize + theme (SAP Blue)
                    myTheme.ThemeId.Equals( ThemeManagerFacade.Implementor.GetThemeQuartzLightId( ) ) )
                {
					return this.LightColorBrush;
				}
                else if ( myTheme.ThemeId.Equals( ThemeManagerFacade.Implementor.GetThemeBelizeHcbId( ) ) ||
                     //Belize High Contrast Black
                     myTheme.ThemeId.Equals( ThemeManagerFacade.Implementor.GetThemeSapHcbId( ) ) ||
                     //Quartz High Contrast Black
                     myTheme.ThemeId.Equals( ThemeManagerFacade.Implementor.GetThemeHcbId( ) ) )
                    //Legacy High Contrast Black
                {
					return this.HcBlackColorBrush;
				}
                else if ( myTheme.ThemeId.Equals( ThemeManagerFacade.Implementor.GetThemeBelizeHcwId( ) ) ||
                    //Belize High Contrast White
                    myTheme.ThemeId.Equals( ThemeManagerFacade.Implementor.GetThemeSapHcwId( ) ) )
                    //Quartz High Contrast White
                {
					return this.HcWhiteColorBrush;
				}
                else if ( myTheme.ThemeId.Equals( ThemeManagerFacade.Implementor.GetThemeQuartzDarkId( ) ) )
                {
					return this.DarkColorBrush;
				}
				return this.LightColorBrush;
			}
		}

		private ColorChanger foreBackgroundMode;
		public ColorChanger ForeBackgroundMode
		{
			get { return this.foreBackgroundMode; }
			set
			{
				// Notifies on every set, even when the value is unchanged.
				this.foreBackgroundMode = value;
				RaisePropertyChanged("ForeBackgroundMode");
			}
		}

		private bool hasXML;
		/// <summary>
		/// Plain flag with no change notice, unlike IsMergedWithXML.
		/// </summary>
		public bool HasXML 
		{ 
			get { return hasXML; } 
			set { this.hasXML = value; } 
		}

		private bool isSelected;
		public bool IsSelected
		{
			get { return this.isSelected; }
			set
			{
				// Also raises SelectionBackground, so bindings on that name re-read when the
				// selection changes.
				this.isSelected = value;
				this.RaisePropertyChanged("IsSelected");
				this.RaisePropertyChanged("SelectionBackground");

			} 
		}

		/// <summary>
		/// Read through GlyphTypeFace, so it needs a typeface to have been given.
		/// </summary>
		public Uri FontUri { get { return this.GlyphTypeFace.FontUri; } }

		public String Indices { get; set; }
		public String Header { get; set; }
		public String Footer { get; set; }

        /// <summary>
        /// Glyph glyph type face
        /// </summary>
        public GlyphTypeface GlyphTypeFace { get; set; }

        /// <summary>
        /// Icons Index
        /// </summary>
		public Int32 Index { get; set; }

        /// <summary>
        /// Icons unicode CodePoint.
        /// </summary>
        public Int32 Code { get; set; }

        /// <summary>
        /// Icons real text character value. For resting glyph it represents an empty (null) character. 
        /// </summary>
		public String Character { get; set; }


		string unicodeHex;
        /// <summary>
        /// Icons unicode CodePoint hexadecimal value (4-digit number)
        /// </summary>
		public String UnicodeHex
		{
			get { return this.unicodeHex; }
			set { this.unicodeHex = value; }
		}

		private Visibility visibility;
		/// <summary>
		/// Starts as Visible, the enum's zero value, because the constructor does not set it.
		/// </summary>
		public Visibility Visibility
		{
			get { return this.visibility; }
			set
			{
				this.visibility = value;
				this.RaisePropertyChanged("Visibility");
			}
		}

        /// <summary>
        /// Gets or sets the font family.
        /// </summary>
        /// <value>
        /// The font family.
        /// </value>
		public System.Windows.Media.FontFamily FontFamily { get; set; }

		string category;
        /// <summary>
        /// icon category
        /// </summary>
		public String Category {
			get
			{
				return this.category;
			}
			set
			{
				// Category, Sizing, LayerType, ABAPName, ABAPShortName, WDAName, Tags and Alias
				// notify only when the string changes by ordinal comparison; Name, WDA, BIDI and
				// WDABIDI notify on every set.
				if (this.category != value)
				{
					this.category = value;
					RaisePropertyChanged("Category");
				}
			}
		}

		string sizing;
        /// <summary>
        ///  icon sizing
        /// </summary>
		public String Sizing
		{
			get
			{
				return this.sizing;
			}
			set
			{
				if (this.sizing != value)
				{
					this.sizing = value;
					RaisePropertyChanged("Sizing");
				}
			}
		}

		string layerType;
        /// <summary>
        /// icon type of layer
        /// </summary>
		public String LayerType {
			get
			{
				return this.layerType;
			}
			set
			{
				if (this.layerType != value)
				{
					this.layerType = value;
					RaisePropertyChanged("LayerType");
				}
			}
		}

        /// <summary>
        /// Icons sub parts (layers)
        /// </summary>
		private List<GlyphModel> _childrenModels = new List<GlyphModel>();
		/// <summary>
		/// Only the reference is read-only; layers are added to the returned list itself, which
		/// raises no change notice. GlyphControl shows them after the parent glyph.
		/// </summary>
		public List<GlyphModel> ChildrenModels 
		{
			get
			{
				return _childrenModels;
			}
		}


		private GlyphStatus status;
		
        /// <summary>
        /// Represents an Icons status 
        /// </summary>
		public GlyphStatus Status
		{
			get { return status; }
			// Only Compound turns the compound image flag on, and every other status turns it off.
			set
			{                
                status = value;
                if (status == GlyphStatus.Compound)
                {
                    this.compoundImageVisible = true;
                }
                else
                {
                    this.compoundImageVisible = false;
                }
                RaisePropertyChanged("Status");  
                RaisePropertyChanged("CompoundImageVisible");
			}
		}


		/// <summary>
		/// Backing flag written directly by the Status setter, which then raises its notice itself.
		/// </summary>
		private bool compoundImageVisible;
		public bool CompoundImageVisible
		{
			get { return this.compoundImageVisible; }
			set
			{
				// Setting this directly can leave it out of step with Status until Status is set
				// again, since only the Status setter derives it.
				compoundImageVisible = value;
				RaisePropertyChanged("CompoundImageVisible");
			}
		}

		private bool favoriteImageVisible;
		public bool FavoriteImageVisible
		{
			get { return this.favoriteImageVisible; }
			set
			{
				favoriteImageVisible = value;
				RaisePropertyChanged("FavoriteImageVisible");
			}
		}


		/// <summary>
		/// True when any of Name, ABAPName, Tags, Category or WDA is non-empty; Alias, WDAName,
		/// ABAPShortName and the BIDI strings are not checked. A model built with a non-empty
		/// glyphName already returns true, while one built with an empty name and no later edits
		/// returns false.
		/// </summary>
		public Boolean IsToBeSaved()
		{
            return ((!String.IsNullOrEmpty(this.Name)) || (!String.IsNullOrEmpty(this.ABAPName)) ||
                    (!String.IsNullOrEmpty(this.Tags))|| (!String.IsNullOrEmpty(this.Category)) || 
                    (!String.IsNullOrEmpty(this.WDA))); 
		}

		string name;
        /// <summary>
        /// Icons designated name
        /// </summary>
		public String Name 
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
				RaisePropertyChanged("Name");
			}
		}

		string aBAPName;
        /// <summary>
        /// Icons designated ABAP name
        /// </summary>
		public String ABAPName
		{
			get
			{
				return this.aBAPName;
			}
			set
			{
				if (this.aBAPName != value)
				{
					this.aBAPName = value;
					RaisePropertyChanged("ABAPName");
				}
			}
		}

		string aBAPShortName;
        /// <summary>
        /// Icons designated short ABAP name
        /// </summary>
		public String ABAPShortName
		{
			get
			{
				return this.aBAPShortName;
			}
			set
			{
				if (this.aBAPShortName != value)
				{
					this.aBAPShortName = value;
					RaisePropertyChanged("ABAPShortName");
				}
			}
		}

		string wDAName;
        /// <summary>
        /// Icons designated WDA Common Icon name
        /// </summary>
		public String WDAName
		{
			get
			{
				return this.wDAName;
			}
			set
			{
				if (this.wDAName != value)
				{
					this.wDAName = value;
					RaisePropertyChanged("WDAName");
				}
			}
		}

		/// <summary>
		/// Separate from WDAName: only WDA is checked by IsToBeSaved, and its setter notifies even
		/// when the value is unchanged.
		/// </summary>
		string wDA;
        /// <summary>
        /// Icons designated WDA Common Icon name
        /// </summary>
		public String WDA
		{
			get
			{
				return this.wDA;
			}
			set
			{
				this.wDA = value;
				RaisePropertyChanged("WDA");
			}
		}

		string tags;
        /// <summary>
        /// Icons tags
        /// </summary>
		public String Tags
		{
			get
			{
				return this.tags;
			}
			set
			{
				if (this.tags != value)
				{
					this.tags = value;
					RaisePropertyChanged("Tags");
				}
			}
		}

		string alias;
        /// <summary>
        /// Icons alias tags
        /// </summary>
		public String Alias
		{
			get
			{
				return this.alias;
			}
			set
			{
				if (this.alias != value)
				{
					this.alias = value;
					RaisePropertyChanged("Alias");
				}
			}
		}

		string bIDI;
        /// <summary>
        /// Icons BIDI character value
        /// </summary>
		public String BIDI
		{
			get
			{
				return this.bIDI;
			}
			set
			{
				this.bIDI = value;
				RaisePropertyChanged("BIDI");
			}
		}

		private DateTime modificationDate;
        /// <summary>
        /// Icons last modification date
        /// </summary>
        public DateTime ModificationDate
		{
			get { return modificationDate; }
			set
            {
                modificationDate = value;
				RaisePropertyChanged("ModificationDate");
			}
		}


		string wDABIDI;
        /// <summary>
        /// Icons WDA BIDI character value
        /// </summary>
		public String WDABIDI
		{
			get
			{
				return this.wDABIDI;
			}
			set
			{
				this.wDABIDI = value;
				RaisePropertyChanged("WDABIDI");
			}
		}


		private bool _isMergedWithXML;
        /// <summary>
        /// flag to know if this GlyphModel has been merged with XML metadata
        /// </summary>
		public bool IsMergedWithXML
		{
			get { return _isMergedWithXML; }
			set
			{
				_isMergedWithXML = value;
				RaisePropertyChanged("IsMergedWithXML");
			}
		}

		#endregion

		/// <summary>
		/// Only raises the notice; the brush is chosen again when a binding re-reads
		/// ThemedForegroundBrush. GlyphControl calls this on every shown glyph when the factory
		/// reports a theme change.
		/// </summary>
		public void NotifyThemeChanged()
		{
			this.RaisePropertyChanged("ThemedForegroundBrush");
		}
	}
}
