/*
 * Shows one glyph and its child layers, selected through any of three dependency properties: a
 * Unicode code, an ABAP name or an ABAP code. Each property change starts a lookup on the shared
 * GlyphFactory singleton. While the factory is still generating, the lookup waits for the
 * factory's next state change; otherwise it runs at once. The result replaces the contents of the
 * Glyphs collection with the glyph followed by its children. Weak subscriptions to factory events
 * repeat the name or code lookup when the map changes and pass theme changes on to each shown
 * model.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using NwbcThemes;
using System.Threading.Tasks;

namespace NwbcGlyphIcons
{
	/// <summary>
	/// Interaction logic for GlyphControl.xaml
	/// </summary>
	public partial class GlyphControl : UserControl
	{
		//********************* dependency properties ********************
		public static readonly DependencyProperty GlyphCodeProperty =
			DependencyProperty.Register( "GlyphCode", typeof( int ), typeof( GlyphControl ),
			new PropertyMetadata( 0, PropertyChangedCallback ) );
		
		#region ABAP Name

		/// <summary>
		/// Any new value other than UnsetValue, the empty string included, starts a lookup by name.
		/// </summary>
		public static readonly DependencyProperty AbapNameProperty =
			DependencyProperty.Register( "AbapName", typeof( string ), typeof( GlyphControl ),
			new PropertyMetadata( string.Empty, AbapNamePropertyChangedCallback ) );

		#endregion
		#region ABAP Code

		/// <summary>
		/// Its callback skips an empty new value, so clearing AbapCode leaves the glyphs already
		/// shown.
		/// </summary>
		public static readonly DependencyProperty AbapCodeProperty =
			DependencyProperty.Register( "AbapCode", typeof( string ), typeof( GlyphControl ),
			new PropertyMetadata( string.Empty, AbapCodePropertyChangedCallback ) );

		#endregion
		//****************************************************************
		public GlyphControl( )
		{
			this.InitializeComponent( );
			Glyphs = new ObservableCollection<GlyphModel>( );
			// Weak subscriptions let the singleton factory fire these events without keeping this
			// control alive; the handlers are matched by event name, so the strings must equal the
			// factory's event names.
			WeakEventManager<GlyphFactory, EventArgs>.AddHandler(
				GlyphFactory.INSTANCE, "ThemeChangedInMap", this.OnThemeChangedInMap );
			WeakEventManager<GlyphFactory, EventArgs>.AddHandler(
				GlyphFactory.INSTANCE, "MapChanged", this.OnMapChanged );
            // This is a local value, so it overrides any direction set in the XAML or inherited
            // from a parent.
            this.FlowDirection = System.Windows.FlowDirection.LeftToRight;
		}



		/// <summary>
		/// A non-empty AbapName takes precedence over a non-zero GlyphCode; AbapCode is not
		/// consulted, and with neither set nothing reloads.
		/// </summary>
		private void OnMapChanged( object sender, EventArgs e )
		{
			if ( !string.IsNullOrEmpty( this.AbapName ) )
			{
				this.InitGlyphsByAbapName( );
			}
			else if ( this.GlyphCode != 0 )
			{
				this.InitGlyphsByUniCode( );
			}
		}

		/// <summary>
		/// Each model raises a ThemedForegroundBrush change so its bindings pick the brush for the
		/// new theme.
		/// </summary>
		private void OnThemeChangedInMap( object sender, EventArgs e )
		{
			//notify all children
			foreach ( GlyphModel mymodel in this.Glyphs )
			{
				mymodel.NotifyThemeChanged( );
			}
		}

		public int GlyphCode
		{
			get { return ( int )this.GetValue( GlyphCodeProperty ); }
			set { this.SetValue( GlyphCodeProperty, value ); }
		}

		public ObservableCollection<GlyphModel> Glyphs { get; set; }

		/// <summary>
		/// Unlike OnMapChanged, this callback does not skip a new GlyphCode of 0.
		/// </summary>
		private static void PropertyChangedCallback( DependencyObject d, DependencyPropertyChangedEventArgs e )
		{
			GlyphControl control = d as GlyphControl;
			control.InitGlyphsByUniCode( );
		}

		/// <summary>
		/// While the factory is still generating, loading waits for its next state change. The
		/// handler removes itself, so each subscription fires once, and nothing loads if that next
		/// state is not GlyphsGenerated. Every call made while generating adds a further
		/// subscription.
		/// </summary>
		private async Task InitGlyphsByUniCode( )
		{
			//subscribe only if glyphs factory is still not initialized
			if ( GlyphFactory.INSTANCE.State == GlyphFactory.GlyphFactoryState.GlyphsGenerating )
			{
				GlyphFactory.INSTANCE.GlyphFactoryStateChanged += INSTANCE_GlyphFactoryStateChanged3;
			}
			else
			{
				await this.ProceedIfGeneratedGetGlyphModelByUnicode( );
			}
		}

		/// <summary>
		/// Because this is an async void handler, an exception from the lookup is not returned to
		/// any caller but raised on the synchronization context.
		/// </summary>
		private async void INSTANCE_GlyphFactoryStateChanged3( object sender, EventArgs e )
		{
			GlyphFactory.INSTANCE.GlyphFactoryStateChanged -= this.INSTANCE_GlyphFactoryStateChanged3;

			if ( GlyphFactory.INSTANCE.State == GlyphFactory.GlyphFactoryState.GlyphsGenerated )
			{
				await this.ProceedIfGeneratedGetGlyphModelByUnicode( );

			}
		}

		/// <summary>
		/// GlyphCode is read after any wait, so the lookup uses the latest value. Glyphs is cleared
		/// only after the await, so the previous glyphs stay shown until the result arrives; the
		/// parent goes first, then its children in ChildrenModels order.
		/// </summary>
		private async Task ProceedIfGeneratedGetGlyphModelByUnicode( )
		{
			GlyphModel glyph = await GlyphFactory.INSTANCE.GetGlyphModel( GlyphCode );

			this.Glyphs.Clear( );
			this.Glyphs.Add( glyph );

			if ( glyph.ChildrenModels.Count > 0 )
			{
				foreach ( GlyphModel mychild in glyph.ChildrenModels )
				{
					this.Glyphs.Add( mychild );
				}
			}
		}


		#region Abap Name

		public string AbapName
		{
			get { return ( string )this.GetValue( AbapNameProperty ); }
			set { this.SetValue( AbapNameProperty, value ); }

		}

		private static void AbapNamePropertyChangedCallback( DependencyObject d, DependencyPropertyChangedEventArgs e )
		{
			if ( e.NewValue == DependencyProperty.UnsetValue )
			{
				return;
			}

			GlyphControl control = d as GlyphControl;
			control.InitGlyphsByAbapName( );
		}

		/// <summary>
		/// Same wait-or-load pattern as InitGlyphsByUniCode, with its own handler so that pending
		/// name, code and Unicode lookups each keep a separate subscription.
		/// </summary>
		private async Task InitGlyphsByAbapName( )
		{
			//subscribe only if glyphs factory is still not initialized
			if ( GlyphFactory.INSTANCE.State == GlyphFactory.GlyphFactoryState.GlyphsGenerating )
			{
				GlyphFactory.INSTANCE.GlyphFactoryStateChanged += INSTANCE_GlyphFactoryStateChanged2;
			}
			else
			{
				await ProceedIfGeneratedGetGlyphModelByAbapIconName( );
			}
		}

		/// <summary>
		/// Removes one subscription before loading; any state other than GlyphsGenerated loads
		/// nothing and subscribes nothing new.
		/// </summary>
		private async void INSTANCE_GlyphFactoryStateChanged2( object sender, EventArgs e )
		{
			GlyphFactory.INSTANCE.GlyphFactoryStateChanged -= this.INSTANCE_GlyphFactoryStateChanged2;

			if ( GlyphFactory.INSTANCE.State == GlyphFactory.GlyphFactoryState.GlyphsGenerated )
			{
				await ProceedIfGeneratedGetGlyphModelByAbapIconName( );
			}
		}

		private async Task ProceedIfGeneratedGetGlyphModelByAbapIconName( )
		{
			// AbapName is read here, after any wait, so a name set while the factory was
			// generating is the one looked up.
			GlyphModel glyph = await GlyphFactory.INSTANCE.GetGlyphModelByAbapName( AbapName );

			this.Glyphs.Clear( );
			this.Glyphs.Add( glyph );

			if ( glyph.ChildrenModels.Count > 0 )
			{
				foreach ( GlyphModel mychild in glyph.ChildrenModels )
				{
					this.Glyphs.Add( mychild );
				}
			}
		}


		#endregion


		#region ABAP Code

		public string AbapCode
		{
			get { return ( string )this.GetValue( AbapCodeProperty ); }
			set { this.SetValue( AbapCodeProperty, value ); }
		}

		private static void AbapCodePropertyChangedCallback( DependencyObject d, DependencyPropertyChangedEventArgs e )
		{
			if ( e.NewValue == DependencyProperty.UnsetValue )
			{
				return;
			}

			GlyphControl control = d as GlyphControl;
			//filter out empty string AbapCode (only via code behind)
			if ( ( string )e.NewValue != string.Empty )
			{
				control.InitGlyphsByAbapCode( );
			}
		}
		
		/// <summary>
		/// Third copy of the wait-or-load pattern, using the handler without a numeric suffix.
		/// </summary>
		private async Task InitGlyphsByAbapCode( )
		{
			//subscribe only if glyphs factory is still not initialized
			if ( GlyphFactory.INSTANCE.State == GlyphFactory.GlyphFactoryState.GlyphsGenerating )
			{
				GlyphFactory.INSTANCE.GlyphFactoryStateChanged += INSTANCE_GlyphFactoryStateChanged;
			}
			else
			{
				await ProceedIfGeneratedGetGlyphModelByAbapIconCode( );
			}
		}

		private async void INSTANCE_GlyphFactoryStateChanged( object sender, EventArgs e )
		{
			GlyphFactory.INSTANCE.GlyphFactoryStateChanged -= this.INSTANCE_GlyphFactoryStateChanged;

			if ( GlyphFactory.INSTANCE.State == GlyphFactory.GlyphFactoryState.GlyphsGenerated )
			{
				await ProceedIfGeneratedGetGlyphModelByAbapIconCode( );
			}
		}

		/// <summary>
		/// Each of the three lookups clears and refills the same collection, so whichever finishes
		/// last decides what Glyphs holds.
		/// </summary>
		private async Task ProceedIfGeneratedGetGlyphModelByAbapIconCode( )
		{
			GlyphModel glyph = await GlyphFactory.INSTANCE.GetGlyphModelByAbapIconCode( AbapCode );

			this.Glyphs.Clear( );
			this.Glyphs.Add( glyph );

			if ( glyph.ChildrenModels.Count > 0 )
			{
				foreach ( GlyphModel mychild in glyph.ChildrenModels )
				{
					this.Glyphs.Add( mychild );
				}
			}
		}

		#endregion
	}
}
