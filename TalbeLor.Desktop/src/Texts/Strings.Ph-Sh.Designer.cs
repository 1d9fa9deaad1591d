namespace TalbeLor.Desktop.Texts {
    using System;
    
    
    public partial class Strings {
        
        public static string PhotosAddedCouldNotBeRead {
            get {
                return ResourceManager.GetString("PhotosAddedCouldNotBeRead", resourceCulture);
            }
        }
        
        public static string PhotosChangeFramesSoAPortraitLandsInATall {
            get {
                return ResourceManager.GetString("PhotosChangeFramesSoAPortraitLandsInATall", resourceCulture);
            }
        }
        
        public static string PhotosFreeFrames {
            get {
                return ResourceManager.GetString("PhotosFreeFrames", resourceCulture);
            }
        }
        
        public static string PhotoshopTemplate {
            get {
                return ResourceManager.GetString("PhotoshopTemplate", resourceCulture);
            }
        }

        public static string PhotoSourceFolder {
            get {
                return ResourceManager.GetString("PhotoSourceFolder", resourceCulture);
            }
        }
        
        public static string PhotosPerCollage {
            get {
                return ResourceManager.GetString("PhotosPerCollage", resourceCulture);
            }
        }
        
        public static string PhotosPerCollage2 {
            get {
                return ResourceManager.GetString("PhotosPerCollage2", resourceCulture);
            }
        }
        
        public static string PhotosPrintSoft {
            get {
                return ResourceManager.GetString("PhotosPrintSoft", resourceCulture);
            }
        }
        
        public static string PhotosReady {
            get {
                return ResourceManager.GetString("PhotosReady", resourceCulture);
            }
        }
        
        public static string PhotosTouchEdgeToEdge {
            get {
                return ResourceManager.GetString("PhotosTouchEdgeToEdge", resourceCulture);
            }
        }
        
        public static string PhotoTurnsWithTheFrame {
            get {
                return ResourceManager.GetString("PhotoTurnsWithTheFrame", resourceCulture);
            }
        }
        
        public static string PHOTOZONEMM {
            get {
                return ResourceManager.GetString("PHOTOZONEMM", resourceCulture);
            }
        }
        
        public static string PickAFolderOfPhotosAndAnARTWholeAlbumMockUp {
            get {
                return ResourceManager.GetString("PickAFolderOfPhotosAndAnARTWholeAlbumMockUp", resourceCulture);
            }
        }
        
        public static string PickAFolderOfPhotosLAYONBuildsTheCollagesUp {
            get {
                return ResourceManager.GetString("PickAFolderOfPhotosLAYONBuildsTheCollagesUp", resourceCulture);
            }
        }
        
        public static string PickAShelfOrSearchEveryDesign {
            get {
                return ResourceManager.GetString("PickAShelfOrSearchEveryDesign", resourceCulture);
            }
        }
        
        public static string PickFromScreen {
            get {
                return ResourceManager.GetString("PickFromScreen", resourceCulture);
            }
        }
        
        public static string PickTheFolderThatHoldsThePhotosThisAlbum {
            get {
                return ResourceManager.GetString("PickTheFolderThatHoldsThePhotosThisAlbum", resourceCulture);
            }
        }
        
        public static string PickTheFolderThatHoldsThisAlbumSPhotos {
            get {
                return ResourceManager.GetString("PickTheFolderThatHoldsThisAlbumSPhotos", resourceCulture);
            }
        }
        
        public static string Pictures {
            get {
                return ResourceManager.GetString("Pictures", resourceCulture);
            }
        }
        
        public static string PicturesToPostDrawnFromTheCollageAt2048Px {
            get {
                return ResourceManager.GetString("PicturesToPostDrawnFromTheCollageAt2048Px", resourceCulture);
            }
        }
        
        public static string PixelSizeSuffix {
            get {
                return ResourceManager.GetString("PixelSizeSuffix", resourceCulture);
            }
        }
        
        public static string PlaceholderPhotosAreNeverSaved {
            get {
                return ResourceManager.GetString("PlaceholderPhotosAreNeverSaved", resourceCulture);
            }
        }
        
        public static string PLACEMENT {
            get {
                return ResourceManager.GetString("PLACEMENT", resourceCulture);
            }
        }
        
        public static string Placing {
            get {
                return ResourceManager.GetString("Placing", resourceCulture);
            }
        }
        
        public static string PleaseEnterAValidEmailAddressSoWeCanReply {
            get {
                return ResourceManager.GetString("PleaseEnterAValidEmailAddressSoWeCanReply", resourceCulture);
            }
        }
        
        public static string PleaseFillInYourNameEmailSubjectAndMessage {
            get {
                return ResourceManager.GetString("PleaseFillInYourNameEmailSubjectAndMessage", resourceCulture);
            }
        }
        
        public static string PlusTheAlbumCover {
            get {
                return ResourceManager.GetString("PlusTheAlbumCover", resourceCulture);
            }
        }
        
        public static string PNGLosslessOneFilePerSpread {
            get {
                return ResourceManager.GetString("PNGLosslessOneFilePerSpread", resourceCulture);
            }
        }
        
        public static string PNGMask {
            get {
                return ResourceManager.GetString("PNGMask", resourceCulture);
            }
        }
        
        public static string PopularShelf {
            get {
                return ResourceManager.GetString("PopularShelf", resourceCulture);
            }
        }
        
        public static string PortraitPages {
            get {
                return ResourceManager.GetString("PortraitPages", resourceCulture);
            }
        }
        
        public static string PositionOfTotal {
            get {
                return ResourceManager.GetString("PositionOfTotal", resourceCulture);
            }
        }
        
        public static string PostThis {
            get {
                return ResourceManager.GetString("PostThis", resourceCulture);
            }
        }
        
        public static string Preparing {
            get {
                return ResourceManager.GetString("Preparing", resourceCulture);
            }
        }
        
        public static string PreparingSpreads {
            get {
                return ResourceManager.GetString("PreparingSpreads", resourceCulture);
            }
        }
        
        public static string PreparingSpreads2 {
            get {
                return ResourceManager.GetString("PreparingSpreads2", resourceCulture);
            }
        }
        
        public static string PreparingThePictures {
            get {
                return ResourceManager.GetString("PreparingThePictures", resourceCulture);
            }
        }
        
        public static string PreparingThePresentationPictures {
            get {
                return ResourceManager.GetString("PreparingThePresentationPictures", resourceCulture);
            }
        }
        
        public static string PresentationPictures {
            get {
                return ResourceManager.GetString("PresentationPictures", resourceCulture);
            }
        }
        
        public static string PresentationPicturesShownLargeBeforeAnyone {
            get {
                return ResourceManager.GetString("PresentationPicturesShownLargeBeforeAnyone", resourceCulture);
            }
        }
        
        public static string Preset {
            get {
                return ResourceManager.GetString("Preset", resourceCulture);
            }
        }
        
        public static string PresetSpec {
            get {
                return ResourceManager.GetString("PresetSpec", resourceCulture);
            }
        }
        
        public static string Preview {
            get {
                return ResourceManager.GetString("Preview", resourceCulture);
            }
        }
        
        public static string PreviewQuality {
            get {
                return ResourceManager.GetString("PreviewQuality", resourceCulture);
            }
        }
        
        public static string PreviewQualityThePhotosOnScreenAreDecodedAt {
            get {
                return ResourceManager.GetString("PreviewQualityThePhotosOnScreenAreDecodedAt", resourceCulture);
            }
        }
        
        public static string PreviousCollage {
            get {
                return ResourceManager.GetString("PreviousCollage", resourceCulture);
            }
        }
        
        public static string PreviousPhoto {
            get {
                return ResourceManager.GetString("PreviousPhoto", resourceCulture);
            }
        }
        
        public static string PreviousPicture {
            get {
                return ResourceManager.GetString("PreviousPicture", resourceCulture);
            }
        }
        
        public static string PreviousSpread {
            get {
                return ResourceManager.GetString("PreviousSpread", resourceCulture);
            }
        }
        
        public static string PrintPreview {
            get {
                return ResourceManager.GetString("PrintPreview", resourceCulture);
            }
        }
        
        public static string PrintPreview2 {
            get {
                return ResourceManager.GetString("PrintPreview2", resourceCulture);
            }
        }
        
        public static string PrintPreviewTheFileTheLabGetsTheTrimmedPage {
            get {
                return ResourceManager.GetString("PrintPreviewTheFileTheLabGetsTheTrimmedPage", resourceCulture);
            }
        }
        
        public static string PrintQualityDpi {
            get {
                return ResourceManager.GetString("PrintQualityDpi", resourceCulture);
            }
        }
        
        public static string PrintRendererStatus {
            get {
                return ResourceManager.GetString("PrintRendererStatus", resourceCulture);
            }
        }
        
        public static string PrintResolution {
            get {
                return ResourceManager.GetString("PrintResolution", resourceCulture);
            }
        }
        
        public static string Proofing {
            get {
                return ResourceManager.GetString("Proofing", resourceCulture);
            }
        }
        
        public static string Proofing2 {
            get {
                return ResourceManager.GetString("Proofing2", resourceCulture);
            }
        }
        
        public static string ProofingAPIKeyOneTimeThePROOFAPIKEYOfYour {
            get {
                return ResourceManager.GetString("ProofingAPIKeyOneTimeThePROOFAPIKEYOfYour", resourceCulture);
            }
        }
        
        public static string ProofingDashboard {
            get {
                return ResourceManager.GetString("ProofingDashboard", resourceCulture);
            }
        }
        
        public static string ProofingDashboard2 {
            get {
                return ResourceManager.GetString("ProofingDashboard2", resourceCulture);
            }
        }
        
        public static string ProofingSendIntro {
            get {
                return ResourceManager.GetString("ProofingSendIntro", resourceCulture);
            }
        }
        
        public static string ProofingStatus {
            get {
                return ResourceManager.GetString("ProofingStatus", resourceCulture);
            }
        }
        
        public static string ProofingStatus2 {
            get {
                return ResourceManager.GetString("ProofingStatus2", resourceCulture);
            }
        }
        
        public static string ProofingSummary {
            get {
                return ResourceManager.GetString("ProofingSummary", resourceCulture);
            }
        }
        
        public static string Pt {
            get {
                return ResourceManager.GetString("Pt", resourceCulture);
            }
        }
        
        public static string PtAllFourCorners {
            get {
                return ResourceManager.GetString("PtAllFourCorners", resourceCulture);
            }
        }
        
        public static string PtForAllFour {
            get {
                return ResourceManager.GetString("PtForAllFour", resourceCulture);
            }
        }
        
        public static string Publish {
            get {
                return ResourceManager.GetString("Publish", resourceCulture);
            }
        }
        
        public static string PublishAlbumShowcase {
            get {
                return ResourceManager.GetString("PublishAlbumShowcase", resourceCulture);
            }
        }
        
        public static string PublishAlbumSummary {
            get {
                return ResourceManager.GetString("PublishAlbumSummary", resourceCulture);
            }
        }
        
        public static string PublishCollageSummary {
            get {
                return ResourceManager.GetString("PublishCollageSummary", resourceCulture);
            }
        }
        
        public static string PublishedTheAlbumToARTVCollages {
            get {
                return ResourceManager.GetString("PublishedTheAlbumToARTVCollages", resourceCulture);
            }
        }
        
        public static string PublishedToARTV {
            get {
                return ResourceManager.GetString("PublishedToARTV", resourceCulture);
            }
        }
        
        public static string PublishingFailed {
            get {
                return ResourceManager.GetString("PublishingFailed", resourceCulture);
            }
        }
        
        public static string PublishingTheAlbumToART {
            get {
                return ResourceManager.GetString("PublishingTheAlbumToART", resourceCulture);
            }
        }
        
        public static string PublishingToART {
            get {
                return ResourceManager.GetString("PublishingToART", resourceCulture);
            }
        }
        
        public static string PublishShowcase {
            get {
                return ResourceManager.GetString("PublishShowcase", resourceCulture);
            }
        }
        
        public static string PublishThisAlbumToART {
            get {
                return ResourceManager.GetString("PublishThisAlbumToART", resourceCulture);
            }
        }
        
        public static string PublishThisAlbumToARTAsAMockUp {
            get {
                return ResourceManager.GetString("PublishThisAlbumToARTAsAMockUp", resourceCulture);
            }
        }
        
        public static string PublishThisCollageToART {
            get {
                return ResourceManager.GetString("PublishThisCollageToART", resourceCulture);
            }
        }
        
        public static string PublishThisCollageToART2 {
            get {
                return ResourceManager.GetString("PublishThisCollageToART2", resourceCulture);
            }
        }
        
        public static string PublishToART {
            get {
                return ResourceManager.GetString("PublishToART", resourceCulture);
            }
        }
        
        public static string PutItOnTheOpenCollageYouChooseWhetherThe {
            get {
                return ResourceManager.GetString("PutItOnTheOpenCollageYouChooseWhetherThe", resourceCulture);
            }
        }
        
        public static string PutOnCollage {
            get {
                return ResourceManager.GetString("PutOnCollage", resourceCulture);
            }
        }
        
        public static string PutTheGalleryBackUnderTheCollages {
            get {
                return ResourceManager.GetString("PutTheGalleryBackUnderTheCollages", resourceCulture);
            }
        }
        
        public static string Px {
            get {
                return ResourceManager.GetString("Px", resourceCulture);
            }
        }
        
        public static string PxAtDPI {
            get {
                return ResourceManager.GetString("PxAtDPI", resourceCulture);
            }
        }
        
        public static string PxDoubleClickToSeeItFullSizeOrPMarksItForThe {
            get {
                return ResourceManager.GetString("PxDoubleClickToSeeItFullSizeOrPMarksItForThe", resourceCulture);
            }
        }
        
        public static string Range {
            get {
                return ResourceManager.GetString("Range", resourceCulture);
            }
        }
        
        public static string ReadEveryPhotoFileAgainAfterRetouchingOrRe {
            get {
                return ResourceManager.GetString("ReadEveryPhotoFileAgainAfterRetouchingOrRe", resourceCulture);
            }
        }
        
        public static string ReadFromPsd {
            get {
                return ResourceManager.GetString("ReadFromPsd", resourceCulture);
            }
        }
        
        public static string ReadingOfPhotos {
            get {
                return ResourceManager.GetString("ReadingOfPhotos", resourceCulture);
            }
        }
        
        public static string ReadingTheOriginalPhotosExactlyLikeAnExport {
            get {
                return ResourceManager.GetString("ReadingTheOriginalPhotosExactlyLikeAnExport", resourceCulture);
            }
        }
        
        public static string ReadingThePhotosAgain {
            get {
                return ResourceManager.GetString("ReadingThePhotosAgain", resourceCulture);
            }
        }
        
        public static string ReadyToPrint {
            get {
                return ResourceManager.GetString("ReadyToPrint", resourceCulture);
            }
        }
        
        public static string ReadyToShare {
            get {
                return ResourceManager.GetString("ReadyToShare", resourceCulture);
            }
        }
        
        public static string RecentAlbums {
            get {
                return ResourceManager.GetString("RecentAlbums", resourceCulture);
            }
        }
        
        public static string Rectangle {
            get {
                return ResourceManager.GetString("Rectangle", resourceCulture);
            }
        }
        
        public static string Red {
            get {
                return ResourceManager.GetString("Red", resourceCulture);
            }
        }
        
        public static string Redesign {
            get {
                return ResourceManager.GetString("Redesign", resourceCulture);
            }
        }
        
        public static string RedesignAlbum {
            get {
                return ResourceManager.GetString("RedesignAlbum", resourceCulture);
            }
        }
        
        public static string RedesignEveryCollageReArrangedAndReFramedIn {
            get {
                return ResourceManager.GetString("RedesignEveryCollageReArrangedAndReFramedIn", resourceCulture);
            }
        }
        
        public static string Redo {
            get {
                return ResourceManager.GetString("Redo", resourceCulture);
            }
        }
        
        public static string RedoCtrlY {
            get {
                return ResourceManager.GetString("RedoCtrlY", resourceCulture);
            }
        }
        
        public static string ReframePhoto {
            get {
                return ResourceManager.GetString("ReframePhoto", resourceCulture);
            }
        }
        
        public static string ReframingDragThePhotoWheelToZoomEscOrDouble {
            get {
                return ResourceManager.GetString("ReframingDragThePhotoWheelToZoomEscOrDouble", resourceCulture);
            }
        }
        
        public static string Refresh {
            get {
                return ResourceManager.GetString("Refresh", resourceCulture);
            }
        }
        
        public static string RefreshShowWhatIBought {
            get {
                return ResourceManager.GetString("RefreshShowWhatIBought", resourceCulture);
            }
        }
        
        public static string RegroupTheCollagesByThePausesInThePhotos {
            get {
                return ResourceManager.GetString("RegroupTheCollagesByThePausesInThePhotos", resourceCulture);
            }
        }
        
        public static string ReleasePhotosJoinCollage {
            get {
                return ResourceManager.GetString("ReleasePhotosJoinCollage", resourceCulture);
            }
        }
        
        public static string ReleaseToLeaveTheCutWhereItIs {
            get {
                return ResourceManager.GetString("ReleaseToLeaveTheCutWhereItIs", resourceCulture);
            }
        }
        
        public static string ReloadPhotosFromDisk {
            get {
                return ResourceManager.GetString("ReloadPhotosFromDisk", resourceCulture);
            }
        }
        
        public static string RemindMeLater {
            get {
                return ResourceManager.GetString("RemindMeLater", resourceCulture);
            }
        }
        
        public static string Remove {
            get {
                return ResourceManager.GetString("Remove", resourceCulture);
            }
        }
        
        public static string RemoveCover {
            get {
                return ResourceManager.GetString("RemoveCover", resourceCulture);
            }
        }
        
        public static string RemoveDesign {
            get {
                return ResourceManager.GetString("RemoveDesign", resourceCulture);
            }
        }
        
        public static string RemoveFromFavourites {
            get {
                return ResourceManager.GetString("RemoveFromFavourites", resourceCulture);
            }
        }
        
        public static string RemoveFromMyMasks {
            get {
                return ResourceManager.GetString("RemoveFromMyMasks", resourceCulture);
            }
        }
        
        public static string RemovePhoto {
            get {
                return ResourceManager.GetString("RemovePhoto", resourceCulture);
            }
        }
        
        public static string RemoveTheCover {
            get {
                return ResourceManager.GetString("RemoveTheCover", resourceCulture);
            }
        }
        
        public static string RemoveTheCover2 {
            get {
                return ResourceManager.GetString("RemoveTheCover2", resourceCulture);
            }
        }
        
        public static string RemoveThisDesign {
            get {
                return ResourceManager.GetString("RemoveThisDesign", resourceCulture);
            }
        }
        
        public static string RemoveThisDesign2 {
            get {
                return ResourceManager.GetString("RemoveThisDesign2", resourceCulture);
            }
        }
        
        public static string RemoveThisSize {
            get {
                return ResourceManager.GetString("RemoveThisSize", resourceCulture);
            }
        }
        
        public static string Rendering {
            get {
                return ResourceManager.GetString("Rendering", resourceCulture);
            }
        }
        
        public static string RenderingAtDPI {
            get {
                return ResourceManager.GetString("RenderingAtDPI", resourceCulture);
            }
        }
        
        public static string RenderingSpreadOf {
            get {
                return ResourceManager.GetString("RenderingSpreadOf", resourceCulture);
            }
        }
        
        public static string RenderStatusDraft {
            get {
                return ResourceManager.GetString("RenderStatusDraft", resourceCulture);
            }
        }
        
        public static string RenderStatusQuick {
            get {
                return ResourceManager.GetString("RenderStatusQuick", resourceCulture);
            }
        }
        
        public static string Replace {
            get {
                return ResourceManager.GetString("Replace", resourceCulture);
            }
        }
        
        public static string ReplaceImage {
            get {
                return ResourceManager.GetString("ReplaceImage", resourceCulture);
            }
        }
        
        public static string ReportAProblem {
            get {
                return ResourceManager.GetString("ReportAProblem", resourceCulture);
            }
        }
        
        public static string ReportAProblem2 {
            get {
                return ResourceManager.GetString("ReportAProblem2", resourceCulture);
            }
        }
        
        public static string RePublishAnExistingDesignItsSlugLeaveEmpty {
            get {
                return ResourceManager.GetString("RePublishAnExistingDesignItsSlugLeaveEmpty", resourceCulture);
            }
        }
        
        public static string ReReadFromDisk {
            get {
                return ResourceManager.GetString("ReReadFromDisk", resourceCulture);
            }
        }
        
        public static string ResetFrameEdits {
            get {
                return ResourceManager.GetString("ResetFrameEdits", resourceCulture);
            }
        }
        
        public static string ResetFraming {
            get {
                return ResourceManager.GetString("ResetFraming", resourceCulture);
            }
        }
        
        public static string ResetFramingTheSelectedPhotosBackToTheir {
            get {
                return ResourceManager.GetString("ResetFramingTheSelectedPhotosBackToTheir", resourceCulture);
            }
        }
        
        public static string Resolution {
            get {
                return ResourceManager.GetString("Resolution", resourceCulture);
            }
        }
        
        public static string RestartByHand {
            get {
                return ResourceManager.GetString("RestartByHand", resourceCulture);
            }
        }
        
        public static string RestartNow {
            get {
                return ResourceManager.GetString("RestartNow", resourceCulture);
            }
        }
        
        public static string Rev {
            get {
                return ResourceManager.GetString("Rev", resourceCulture);
            }
        }
        
        public static string Revision {
            get {
                return ResourceManager.GetString("Revision", resourceCulture);
            }
        }
        
        public static string Right {
            get {
                return ResourceManager.GetString("Right", resourceCulture);
            }
        }
        
        public static string RightClickForMoreCopyLayersEmptyTheFrame {
            get {
                return ResourceManager.GetString("RightClickForMoreCopyLayersEmptyTheFrame", resourceCulture);
            }
        }
        
        public static string RotateFrame {
            get {
                return ResourceManager.GetString("RotateFrame", resourceCulture);
            }
        }
        
        public static string Rotation {
            get {
                return ResourceManager.GetString("Rotation", resourceCulture);
            }
        }
        
        public static string RotationCaption {
            get {
                return ResourceManager.GetString("RotationCaption", resourceCulture);
            }
        }
        
        public static string RoundedCorners {
            get {
                return ResourceManager.GetString("RoundedCorners", resourceCulture);
            }
        }
        
        public static string RoundsARectangleSCorners {
            get {
                return ResourceManager.GetString("RoundsARectangleSCorners", resourceCulture);
            }
        }
        
        public static string SafeMarginIn {
            get {
                return ResourceManager.GetString("SafeMarginIn", resourceCulture);
            }
        }
        
        public static string SafeMarginMm {
            get {
                return ResourceManager.GetString("SafeMarginMm", resourceCulture);
            }
        }
        
        public static string SafeTip {
            get {
                return ResourceManager.GetString("SafeTip", resourceCulture);
            }
        }
        
        public static string Sat {
            get {
                return ResourceManager.GetString("Sat", resourceCulture);
            }
        }
        
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        public static string SaveAs {
            get {
                return ResourceManager.GetString("SaveAs", resourceCulture);
            }
        }
        
        public static string SaveAsAPresetNamed {
            get {
                return ResourceManager.GetString("SaveAsAPresetNamed", resourceCulture);
            }
        }
        
        public static string SaveAsTemplate {
            get {
                return ResourceManager.GetString("SaveAsTemplate", resourceCulture);
            }
        }
        
        public static string SaveChangesTo {
            get {
                return ResourceManager.GetString("SaveChangesTo", resourceCulture);
            }
        }
        
        public static string SaveCover {
            get {
                return ResourceManager.GetString("SaveCover", resourceCulture);
            }
        }
        
        public static string Saved {
            get {
                return ResourceManager.GetString("Saved", resourceCulture);
            }
        }
        
        public static string Saved2 {
            get {
                return ResourceManager.GetString("Saved2", resourceCulture);
            }
        }
        
        public static string SavedAs {
            get {
                return ResourceManager.GetString("SavedAs", resourceCulture);
            }
        }
        
        public static string SavedItComesFirstInLayoutsForPhotos {
            get {
                return ResourceManager.GetString("SavedItComesFirstInLayoutsForPhotos", resourceCulture);
            }
        }
        
        public static string SaveNow {
            get {
                return ResourceManager.GetString("SaveNow", resourceCulture);
            }
        }
        
        public static string SavePresetTip {
            get {
                return ResourceManager.GetString("SavePresetTip", resourceCulture);
            }
        }
        
        public static string SaveTemplate {
            get {
                return ResourceManager.GetString("SaveTemplate", resourceCulture);
            }
        }
        
        public static string SaveTheAlbumAs {
            get {
                return ResourceManager.GetString("SaveTheAlbumAs", resourceCulture);
            }
        }
        
        public static string SaveTheAlbumOnItsOwnEveryFewMinutesOnceItHas {
            get {
                return ResourceManager.GetString("SaveTheAlbumOnItsOwnEveryFewMinutesOnceItHas", resourceCulture);
            }
        }
        
        public static string SaveThisCollageAsMyTemplate {
            get {
                return ResourceManager.GetString("SaveThisCollageAsMyTemplate", resourceCulture);
            }
        }
        
        public static string SaveThisCollageAsMyTemplate2 {
            get {
                return ResourceManager.GetString("SaveThisCollageAsMyTemplate2", resourceCulture);
            }
        }
        
        public static string Scale {
            get {
                return ResourceManager.GetString("Scale", resourceCulture);
            }
        }
        
        public static string ScrollOverAPhotoToZoomIt {
            get {
                return ResourceManager.GetString("ScrollOverAPhotoToZoomIt", resourceCulture);
            }
        }
        
        public static string ScrollToZoom {
            get {
                return ResourceManager.GetString("ScrollToZoom", resourceCulture);
            }
        }
        
        public static string ScrollToZoomDragToPanDoubleClickToggles100 {
            get {
                return ResourceManager.GetString("ScrollToZoomDragToPanDoubleClickToggles100", resourceCulture);
            }
        }
        
        public static string SearchAlbumClientNameOrEmail {
            get {
                return ResourceManager.GetString("SearchAlbumClientNameOrEmail", resourceCulture);
            }
        }
        
        public static string SearchART {
            get {
                return ResourceManager.GetString("SearchART", resourceCulture);
            }
        }
        
        public static string SearchByFileName {
            get {
                return ResourceManager.GetString("SearchByFileName", resourceCulture);
            }
        }
        
        public static string SearchFor {
            get {
                return ResourceManager.GetString("SearchFor", resourceCulture);
            }
        }
        
        public static string SeeItLarge {
            get {
                return ResourceManager.GetString("SeeItLarge", resourceCulture);
            }
        }
        
        public static string SeeThePresentationPictures {
            get {
                return ResourceManager.GetString("SeeThePresentationPictures", resourceCulture);
            }
        }
        
        public static string SelectAllFrames {
            get {
                return ResourceManager.GetString("SelectAllFrames", resourceCulture);
            }
        }
        
        public static string SelectionHelp {
            get {
                return ResourceManager.GetString("SelectionHelp", resourceCulture);
            }
        }
        
        public static string SelectTheFramesToAlignFirst {
            get {
                return ResourceManager.GetString("SelectTheFramesToAlignFirst", resourceCulture);
            }
        }
        
        public static string SelectThreeOrMoreFramesToSpaceThemEvenly {
            get {
                return ResourceManager.GetString("SelectThreeOrMoreFramesToSpaceThemEvenly", resourceCulture);
            }
        }
        
        public static string Send {
            get {
                return ResourceManager.GetString("Send", resourceCulture);
            }
        }
        
        public static string SendAgainForApproval {
            get {
                return ResourceManager.GetString("SendAgainForApproval", resourceCulture);
            }
        }
        
        public static string SendANewCode {
            get {
                return ResourceManager.GetString("SendANewCode", resourceCulture);
            }
        }
        
        public static string SendBackward {
            get {
                return ResourceManager.GetString("SendBackward", resourceCulture);
            }
        }
        
        public static string SendCode {
            get {
                return ResourceManager.GetString("SendCode", resourceCulture);
            }
        }
        
        public static string SendFailed {
            get {
                return ResourceManager.GetString("SendFailed", resourceCulture);
            }
        }
        
        public static string SendForApproval {
            get {
                return ResourceManager.GetString("SendForApproval", resourceCulture);
            }
        }
        
        public static string SendForClientApproval {
            get {
                return ResourceManager.GetString("SendForClientApproval", resourceCulture);
            }
        }
        
        public static string SendForClientApproval2 {
            get {
                return ResourceManager.GetString("SendForClientApproval2", resourceCulture);
            }
        }
        
        public static string Sending {
            get {
                return ResourceManager.GetString("Sending", resourceCulture);
            }
        }
        
        public static string SendingAgainReplacesTheLastReview {
            get {
                return ResourceManager.GetString("SendingAgainReplacesTheLastReview", resourceCulture);
            }
        }
        
        public static string SendingTheCode {
            get {
                return ResourceManager.GetString("SendingTheCode", resourceCulture);
            }
        }
        
        public static string SendToBack {
            get {
                return ResourceManager.GetString("SendToBack", resourceCulture);
            }
        }
        
        public static string Sent {
            get {
                return ResourceManager.GetString("Sent", resourceCulture);
            }
        }
        
        public static string SentToPrint {
            get {
                return ResourceManager.GetString("SentToPrint", resourceCulture);
            }
        }
        
        public static string SetTheCoverSizeFirst {
            get {
                return ResourceManager.GetString("SetTheCoverSizeFirst", resourceCulture);
            }
        }
        
        public static string SetUpACoverFirstTheCoverCardAtTheStartOfThe {
            get {
                return ResourceManager.GetString("SetUpACoverFirstTheCoverCardAtTheStartOfThe", resourceCulture);
            }
        }
        
        public static string SetYourOwnFormatSizeDPIAndMargins {
            get {
                return ResourceManager.GetString("SetYourOwnFormatSizeDPIAndMargins", resourceCulture);
            }
        }
        
        public static string Shadow {
            get {
                return ResourceManager.GetString("Shadow", resourceCulture);
            }
        }
        
        public static string ShadowColour {
            get {
                return ResourceManager.GetString("ShadowColour", resourceCulture);
            }
        }
        
        public static string Shape {
            get {
                return ResourceManager.GetString("Shape", resourceCulture);
            }
        }
        
        public static string ShapeCaption {
            get {
                return ResourceManager.GetString("ShapeCaption", resourceCulture);
            }
        }
        
        public static string Shapes {
            get {
                return ResourceManager.GetString("Shapes", resourceCulture);
            }
        }
        
        public static string ShareThePhotosOrTheSelectedOnesOutOverNew {
            get {
                return ResourceManager.GetString("ShareThePhotosOrTheSelectedOnesOutOverNew", resourceCulture);
            }
        }
        
        public static string Show {
            get {
                return ResourceManager.GetString("Show", resourceCulture);
            }
        }
        
        public static string ShowClientPhotoNumbers {
            get {
                return ResourceManager.GetString("ShowClientPhotoNumbers", resourceCulture);
            }
        }
        
        public static string ShowDesignsForOtherPageShapes {
            get {
                return ResourceManager.GetString("ShowDesignsForOtherPageShapes", resourceCulture);
            }
        }
        
        public static string ShowEveryPhotoAgainTheSearchTheStarsAndThe {
            get {
                return ResourceManager.GetString("ShowEveryPhotoAgainTheSearchTheStarsAndThe", resourceCulture);
            }
        }
        
        public static string ShowHidden {
            get {
                return ResourceManager.GetString("ShowHidden", resourceCulture);
            }
        }
        
        public static string ShowLabels {
            get {
                return ResourceManager.GetString("ShowLabels", resourceCulture);
            }
        }
        
        public static string ShowOnlyThePhotosWhoseFileNameContainsWhat {
            get {
                return ResourceManager.GetString("ShowOnlyThePhotosWhoseFileNameContainsWhat", resourceCulture);
            }
        }
        
        public static string ShowOrHideTheAlbumsYouWorkedOnRecently {
            get {
                return ResourceManager.GetString("ShowOrHideTheAlbumsYouWorkedOnRecently", resourceCulture);
            }
        }
        
        public static string ShowTheFiles {
            get {
                return ResourceManager.GetString("ShowTheFiles", resourceCulture);
            }
        }
        
        public static string ShowTheFrameAndGuides {
            get {
                return ResourceManager.GetString("ShowTheFrameAndGuides", resourceCulture);
            }
        }
        
        public static string ShowThePhotosRatedStarsFromLightroomOrBridge {
            get {
                return ResourceManager.GetString("ShowThePhotosRatedStarsFromLightroomOrBridge", resourceCulture);
            }
        }
        
        public static string ShowThePhotosWithTheLabel {
            get {
                return ResourceManager.GetString("ShowThePhotosWithTheLabel", resourceCulture);
            }
        }
        
        public static string ShowThisAlbumInTheListAgain {
            get {
                return ResourceManager.GetString("ShowThisAlbumInTheListAgain", resourceCulture);
            }
        }
        
        public static string ShowThisCollageSPanelAddLayersSpacing {
            get {
                return ResourceManager.GetString("ShowThisCollageSPanelAddLayersSpacing", resourceCulture);
            }
        }
        
        public static string Shuffle {
            get {
                return ResourceManager.GetString("Shuffle", resourceCulture);
            }
        }
        
        public static string ShuffleTheNextArrangementStepThroughThem {
            get {
                return ResourceManager.GetString("ShuffleTheNextArrangementStepThroughThem", resourceCulture);
            }
        }
    }
}
