namespace TalbeLor.Desktop.Texts {
    using System;
    
    
    public partial class Strings {
        
        public static string ShuffleTheNextArrangementStepThroughThem2 {
            get {
                return ResourceManager.GetString("ShuffleTheNextArrangementStepThroughThem2", resourceCulture);
            }
        }
        
        public static string Signed {
            get {
                return ResourceManager.GetString("Signed", resourceCulture);
            }
        }
        
        public static string SignedInAs {
            get {
                return ResourceManager.GetString("SignedInAs", resourceCulture);
            }
        }
        
        public static string SignIn {
            get {
                return ResourceManager.GetString("SignIn", resourceCulture);
            }
        }
        
        public static string SignInFailed {
            get {
                return ResourceManager.GetString("SignInFailed", resourceCulture);
            }
        }
        
        public static string SigningIn {
            get {
                return ResourceManager.GetString("SigningIn", resourceCulture);
            }
        }
        
        public static string SignInNoPassword {
            get {
                return ResourceManager.GetString("SignInNoPassword", resourceCulture);
            }
        }
        
        public static string SignInToLAYON {
            get {
                return ResourceManager.GetString("SignInToLAYON", resourceCulture);
            }
        }
        
        public static string SignInWithEmailInstead {
            get {
                return ResourceManager.GetString("SignInWithEmailInstead", resourceCulture);
            }
        }
        
        public static string SignThePictures {
            get {
                return ResourceManager.GetString("SignThePictures", resourceCulture);
            }
        }
        
        public static string Size {
            get {
                return ResourceManager.GetString("Size", resourceCulture);
            }
        }
        
        public static string SIZEANDPLACE {
            get {
                return ResourceManager.GetString("SIZEANDPLACE", resourceCulture);
            }
        }
        
        public static string SizePt {
            get {
                return ResourceManager.GetString("SizePt", resourceCulture);
            }
        }
        
        public static string SkipThisVersion {
            get {
                return ResourceManager.GetString("SkipThisVersion", resourceCulture);
            }
        }
        
        public static string SnapMovesAndResizesRoundToA10MmGridWhereNo {
            get {
                return ResourceManager.GetString("SnapMovesAndResizesRoundToA10MmGridWhereNo", resourceCulture);
            }
        }
        
        public static string SnapToGrid {
            get {
                return ResourceManager.GetString("SnapToGrid", resourceCulture);
            }
        }
        
        public static string SolidColour {
            get {
                return ResourceManager.GetString("SolidColour", resourceCulture);
            }
        }
        
        public static string SomePhotosWereNotFound {
            get {
                return ResourceManager.GetString("SomePhotosWereNotFound", resourceCulture);
            }
        }
        
        public static string SomethingWentWrongItWasWrittenToDiagnostics {
            get {
                return ResourceManager.GetString("SomethingWentWrongItWasWrittenToDiagnostics", resourceCulture);
            }
        }
        
        public static string SortMostPopular {
            get {
                return ResourceManager.GetString("SortMostPopular", resourceCulture);
            }
        }
        
        public static string SortNewest {
            get {
                return ResourceManager.GetString("SortNewest", resourceCulture);
            }
        }
        
        public static string Space {
            get {
                return ResourceManager.GetString("Space", resourceCulture);
            }
        }
        
        public static string SPACINGBETWEENPHOTOS {
            get {
                return ResourceManager.GetString("SPACINGBETWEENPHOTOS", resourceCulture);
            }
        }
        
        public static string Split {
            get {
                return ResourceManager.GetString("Split", resourceCulture);
            }
        }
        
        public static string Spread1 {
            get {
                return ResourceManager.GetString("Spread1", resourceCulture);
            }
        }
        
        public static string SpreadCountOne {
            get {
                return ResourceManager.GetString("SpreadCountOne", resourceCulture);
            }
        }
        
        public static string SpreadCountOther {
            get {
                return ResourceManager.GetString("SpreadCountOther", resourceCulture);
            }
        }
        
        public static string SpreadPages {
            get {
                return ResourceManager.GetString("SpreadPages", resourceCulture);
            }
        }
        
        public static string SPREADS {
            get {
                return ResourceManager.GetString("SPREADS", resourceCulture);
            }
        }
        
        public static string SpreadsWillBeSent {
            get {
                return ResourceManager.GetString("SpreadsWillBeSent", resourceCulture);
            }
        }
        
        public static string Square {
            get {
                return ResourceManager.GetString("Square", resourceCulture);
            }
        }
        
        public static string SquareCorners {
            get {
                return ResourceManager.GetString("SquareCorners", resourceCulture);
            }
        }
        
        public static string SquareMask {
            get {
                return ResourceManager.GetString("SquareMask", resourceCulture);
            }
        }
        
        public static string SquarePages {
            get {
                return ResourceManager.GetString("SquarePages", resourceCulture);
            }
        }
        
        public static string SRGBSafeDefaultEveryLabReadsItCorrectly {
            get {
                return ResourceManager.GetString("SRGBSafeDefaultEveryLabReadsItCorrectly", resourceCulture);
            }
        }
        
        public static string Star {
            get {
                return ResourceManager.GetString("Star", resourceCulture);
            }
        }
        
        public static string StarMask {
            get {
                return ResourceManager.GetString("StarMask", resourceCulture);
            }
        }
        
        public static string Stars {
            get {
                return ResourceManager.GetString("Stars", resourceCulture);
            }
        }
        
        public static string StarThisLayoutToSeeItFirst {
            get {
                return ResourceManager.GetString("StarThisLayoutToSeeItFirst", resourceCulture);
            }
        }
        
        public static string SThePhotosReReadFromDiskAndTheDesigns {
            get {
                return ResourceManager.GetString("SThePhotosReReadFromDiskAndTheDesigns", resourceCulture);
            }
        }
        
        public static string Straight {
            get {
                return ResourceManager.GetString("Straight", resourceCulture);
            }
        }
        
        public static string Strip {
            get {
                return ResourceManager.GetString("Strip", resourceCulture);
            }
        }
        
        public static string StudioName {
            get {
                return ResourceManager.GetString("StudioName", resourceCulture);
            }
        }
        
        public static string Style {
            get {
                return ResourceManager.GetString("Style", resourceCulture);
            }
        }
        
        public static string Subject {
            get {
                return ResourceManager.GetString("Subject", resourceCulture);
            }
        }
        
        public static string Subscription {
            get {
                return ResourceManager.GetString("Subscription", resourceCulture);
            }
        }
        
        public static string SubscriptionPaidTo {
            get {
                return ResourceManager.GetString("SubscriptionPaidTo", resourceCulture);
            }
        }
        
        public static string SwapPhotos {
            get {
                return ResourceManager.GetString("SwapPhotos", resourceCulture);
            }
        }
        
        public static string SwapsPhotosToFitTheirShape {
            get {
                return ResourceManager.GetString("SwapsPhotosToFitTheirShape", resourceCulture);
            }
        }
        
        public static string SwitchToPrintResolutionToRenderThisCollage {
            get {
                return ResourceManager.GetString("SwitchToPrintResolutionToRenderThisCollage", resourceCulture);
            }
        }
        
        public static string T1AlbumCredit {
            get {
                return ResourceManager.GetString("T1AlbumCredit", resourceCulture);
            }
        }
        
        public static string T1Layer {
            get {
                return ResourceManager.GetString("T1Layer", resourceCulture);
            }
        }
        
        public static string T1Photo {
            get {
                return ResourceManager.GetString("T1Photo", resourceCulture);
            }
        }
        
        public static string T1PhotoPrintsSoft {
            get {
                return ResourceManager.GetString("T1PhotoPrintsSoft", resourceCulture);
            }
        }
        
        public static string T1PicturePx {
            get {
                return ResourceManager.GetString("T1PicturePx", resourceCulture);
            }
        }
        
        public static string T1SpreadWillBeSent {
            get {
                return ResourceManager.GetString("T1SpreadWillBeSent", resourceCulture);
            }
        }
        
        public static string T1XSDefaultQuickAndSharpEnoughOnAnOrdinary {
            get {
                return ResourceManager.GetString("T1XSDefaultQuickAndSharpEnoughOnAnOrdinary", resourceCulture);
            }
        }
        
        public static string T2048PxOnItsLongSideIn {
            get {
                return ResourceManager.GetString("T2048PxOnItsLongSideIn", resourceCulture);
            }
        }
        
        public static string T20Preview {
            get {
                return ResourceManager.GetString("T20Preview", resourceCulture);
            }
        }
        
        public static string T2PicturesPxEachPostThemInThisOrderTheLeft {
            get {
                return ResourceManager.GetString("T2PicturesPxEachPostThemInThisOrderTheLeft", resourceCulture);
            }
        }
        
        public static string T34Collage {
            get {
                return ResourceManager.GetString("T34Collage", resourceCulture);
            }
        }
        
        public static string T7Collage {
            get {
                return ResourceManager.GetString("T7Collage", resourceCulture);
            }
        }
        
        public static string TakeAColourFromAnywhereOnTheScreen {
            get {
                return ResourceManager.GetString("TakeAColourFromAnywhereOnTheScreen", resourceCulture);
            }
        }
        
        public static string TakeTheOriginal {
            get {
                return ResourceManager.GetString("TakeTheOriginal", resourceCulture);
            }
        }
        
        public static string TellUsWhatWentWrongAndWeLlReplyByEmail {
            get {
                return ResourceManager.GetString("TellUsWhatWentWrongAndWeLlReplyByEmail", resourceCulture);
            }
        }
        
        public static string Template {
            get {
                return ResourceManager.GetString("Template", resourceCulture);
            }
        }
        
        public static string Text {
            get {
                return ResourceManager.GetString("Text", resourceCulture);
            }
        }
        
        public static string Text2 {
            get {
                return ResourceManager.GetString("Text2", resourceCulture);
            }
        }
        
        public static string TextCaption {
            get {
                return ResourceManager.GetString("TextCaption", resourceCulture);
            }
        }
        
        public static string TextColour {
            get {
                return ResourceManager.GetString("TextColour", resourceCulture);
            }
        }
        
        public static string ThanksYourMessageReachedOurTeamWeLlReplyTo {
            get {
                return ResourceManager.GetString("ThanksYourMessageReachedOurTeamWeLlReplyTo", resourceCulture);
            }
        }
        
        public static string ThatAlbumCouldNotBeOpened {
            get {
                return ResourceManager.GetString("ThatAlbumCouldNotBeOpened", resourceCulture);
            }
        }
        
        public static string ThatDesignIsNoLongerInART {
            get {
                return ResourceManager.GetString("ThatDesignIsNoLongerInART", resourceCulture);
            }
        }
        
        public static string ThatDidNotWork {
            get {
                return ResourceManager.GetString("ThatDidNotWork", resourceCulture);
            }
        }
        
        public static string ThatFileCouldNotBeReadAsAnImage {
            get {
                return ResourceManager.GetString("ThatFileCouldNotBeReadAsAnImage", resourceCulture);
            }
        }
        
        public static string ThatFolderCannotBeUsed {
            get {
                return ResourceManager.GetString("ThatFolderCannotBeUsed", resourceCulture);
            }
        }
        
        public static string ThatFolderHasNoPhotosLAYONCanReadJPGOrPNG {
            get {
                return ResourceManager.GetString("ThatFolderHasNoPhotosLAYONCanReadJPGOrPNG", resourceCulture);
            }
        }
        
        public static string ThatImageCouldNotBeRead {
            get {
                return ResourceManager.GetString("ThatImageCouldNotBeRead", resourceCulture);
            }
        }
        
        public static string ThatPSDCouldNotBeRead {
            get {
                return ResourceManager.GetString("ThatPSDCouldNotBeRead", resourceCulture);
            }
        }
        
        public static string TheAdvancedEditorMoveResizeAndReframeThe {
            get {
                return ResourceManager.GetString("TheAdvancedEditorMoveResizeAndReframeThe", resourceCulture);
            }
        }
        
        public static string TheAlbumAsOneRunOfPhotosCutIntoCollages {
            get {
                return ResourceManager.GetString("TheAlbumAsOneRunOfPhotosCutIntoCollages", resourceCulture);
            }
        }
        
        public static string TheAlbumAsOneRunOfPhotosCutIntoCollagesDragA {
            get {
                return ResourceManager.GetString("TheAlbumAsOneRunOfPhotosCutIntoCollagesDragA", resourceCulture);
            }
        }
        
        public static string TheAlbumCouldNotGoOut {
            get {
                return ResourceManager.GetString("TheAlbumCouldNotGoOut", resourceCulture);
            }
        }
        
        public static string TheAlbumCouldnTBePackaged {
            get {
                return ResourceManager.GetString("TheAlbumCouldnTBePackaged", resourceCulture);
            }
        }
        
        public static string TheAlbumCoverClickToEditIt {
            get {
                return ResourceManager.GetString("TheAlbumCoverClickToEditIt", resourceCulture);
            }
        }
        
        public static string TheAlbumHasChangesThatAreNotSavedYet {
            get {
                return ResourceManager.GetString("TheAlbumHasChangesThatAreNotSavedYet", resourceCulture);
            }
        }
        
        public static string TheAlbumHasNoSpreadsToSend {
            get {
                return ResourceManager.GetString("TheAlbumHasNoSpreadsToSend", resourceCulture);
            }
        }
        
        public static string TheAlbumPictureCouldnTBeRendered {
            get {
                return ResourceManager.GetString("TheAlbumPictureCouldnTBeRendered", resourceCulture);
            }
        }
        
        public static string TheAlbumPictureCouldnTBeSaved {
            get {
                return ResourceManager.GetString("TheAlbumPictureCouldnTBeSaved", resourceCulture);
            }
        }
        
        public static string TheAlbumSCoverIsRemovedCtrlZBringsItBack {
            get {
                return ResourceManager.GetString("TheAlbumSCoverIsRemovedCtrlZBringsItBack", resourceCulture);
            }
        }
        
        public static string TheClientHasBeenEmailedTheLinkYouCanAlsoOpen {
            get {
                return ResourceManager.GetString("TheClientHasBeenEmailedTheLinkYouCanAlsoOpen", resourceCulture);
            }
        }
        
        public static string TheClientSeesTheFileNamesTooSoAChangeTheyAsk {
            get {
                return ResourceManager.GetString("TheClientSeesTheFileNamesTooSoAChangeTheyAsk", resourceCulture);
            }
        }
        
        public static string TheClientSSelection {
            get {
                return ResourceManager.GetString("TheClientSSelection", resourceCulture);
            }
        }
        
        public static string TheCollagesEachAsASmallPage {
            get {
                return ResourceManager.GetString("TheCollagesEachAsASmallPage", resourceCulture);
            }
        }
        
        public static string TheCollageSOwnSettingsAddingFramesTextsAnd {
            get {
                return ResourceManager.GetString("TheCollageSOwnSettingsAddingFramesTextsAnd", resourceCulture);
            }
        }
        
        public static string TheCollagesUnderThePageEachAsASmallPage {
            get {
                return ResourceManager.GetString("TheCollagesUnderThePageEachAsASmallPage", resourceCulture);
            }
        }
        
        public static string TheCoverCouldNotBeExported {
            get {
                return ResourceManager.GetString("TheCoverCouldNotBeExported", resourceCulture);
            }
        }
        
        public static string TheCurrentCollageHasNoFramesToPublish {
            get {
                return ResourceManager.GetString("TheCurrentCollageHasNoFramesToPublish", resourceCulture);
            }
        }
        
        public static string TheCurrentCollageWithItsNeighboursPeekingIn {
            get {
                return ResourceManager.GetString("TheCurrentCollageWithItsNeighboursPeekingIn", resourceCulture);
            }
        }
        
        public static string TheDesignCouldnTBeDownloaded {
            get {
                return ResourceManager.GetString("TheDesignCouldnTBeDownloaded", resourceCulture);
            }
        }
        
        public static string TheDesignCouldnTBePackaged {
            get {
                return ResourceManager.GetString("TheDesignCouldnTBePackaged", resourceCulture);
            }
        }
        
        public static string TheDiagnosticsLogCouldNotBeOpened {
            get {
                return ResourceManager.GetString("TheDiagnosticsLogCouldNotBeOpened", resourceCulture);
            }
        }
        
        public static string TheExportFailed {
            get {
                return ResourceManager.GetString("TheExportFailed", resourceCulture);
            }
        }
        
        public static string TheFolderHasTheFirstFillIt {
            get {
                return ResourceManager.GetString("TheFolderHasTheFirstFillIt", resourceCulture);
            }
        }
        
        public static string TheFolderHoldsPhotosToKeepTheAlbumASensible {
            get {
                return ResourceManager.GetString("TheFolderHoldsPhotosToKeepTheAlbumASensible", resourceCulture);
            }
        }
        
        public static string TheFolderWithThePhotosYouShowedTheClient {
            get {
                return ResourceManager.GetString("TheFolderWithThePhotosYouShowedTheClient", resourceCulture);
            }
        }
        
        public static string TheFontIsNotInstalledItsTextsShowInThe {
            get {
                return ResourceManager.GetString("TheFontIsNotInstalledItsTextsShowInThe", resourceCulture);
            }
        }
        
        public static string TheGalleryCouldnTBeLoadedCheckTheInternet {
            get {
                return ResourceManager.GetString("TheGalleryCouldnTBeLoadedCheckTheInternet", resourceCulture);
            }
        }
        
        public static string TheInterfaceColoursThreeDarkThemesAndALight {
            get {
                return ResourceManager.GetString("TheInterfaceColoursThreeDarkThemesAndALight", resourceCulture);
            }
        }
        
        public static string TheLabSCoverTemplateItsSizeDPIAndGuidesCome {
            get {
                return ResourceManager.GetString("TheLabSCoverTemplateItsSizeDPIAndGuidesCome", resourceCulture);
            }
        }
        
        public static string TheLabSCoverTemplatePSD {
            get {
                return ResourceManager.GetString("TheLabSCoverTemplatePSD", resourceCulture);
            }
        }
        
        public static string TheLicenseCouldNotBeChecked {
            get {
                return ResourceManager.GetString("TheLicenseCouldNotBeChecked", resourceCulture);
            }
        }
        
        public static string TheLicenseServerDidNotAnswerCheckTheInternet {
            get {
                return ResourceManager.GetString("TheLicenseServerDidNotAnswerCheckTheInternet", resourceCulture);
            }
        }
        
        public static string Theme {
            get {
                return ResourceManager.GetString("Theme", resourceCulture);
            }
        }
        
        public static string TheMockUpCouldnTBeDownloaded {
            get {
                return ResourceManager.GetString("TheMockUpCouldnTBeDownloaded", resourceCulture);
            }
        }
        
        public static string TheMockUpsCouldnTBeLoadedCheckTheInternet {
            get {
                return ResourceManager.GetString("TheMockUpsCouldnTBeLoadedCheckTheInternet", resourceCulture);
            }
        }
        
        public static string Then {
            get {
                return ResourceManager.GetString("Then", resourceCulture);
            }
        }
        
        public static string TheNameOnThisCopyOfLAYONYourClientsSeeItToo {
            get {
                return ResourceManager.GetString("TheNameOnThisCopyOfLAYONYourClientsSeeItToo", resourceCulture);
            }
        }
        
        public static string ThenChooseHowItIsBuiltDash {
            get {
                return ResourceManager.GetString("ThenChooseHowItIsBuiltDash", resourceCulture);
            }
        }
        
        public static string ThenClickAnywhereAPhotoTheAlbumAnother {
            get {
                return ResourceManager.GetString("ThenClickAnywhereAPhotoTheAlbumAnother", resourceCulture);
            }
        }
        
        public static string TheNewAlbumGetsTheMockUpSCollagesBackgrounds {
            get {
                return ResourceManager.GetString("TheNewAlbumGetsTheMockUpSCollagesBackgrounds", resourceCulture);
            }
        }
        
        public static string TheNumberEachPhotoHasOnTheClientSReviewPage {
            get {
                return ResourceManager.GetString("TheNumberEachPhotoHasOnTheClientSReviewPage", resourceCulture);
            }
        }
        
        public static string TheOnesSelectedInTheGallery {
            get {
                return ResourceManager.GetString("TheOnesSelectedInTheGallery", resourceCulture);
            }
        }
        
        public static string TheOriginalFileCouldNotBeRead {
            get {
                return ResourceManager.GetString("TheOriginalFileCouldNotBeRead", resourceCulture);
            }
        }
        
        public static string TheOtherGoBackToTheGallery {
            get {
                return ResourceManager.GetString("TheOtherGoBackToTheGallery", resourceCulture);
            }
        }
        
        public static string TheOtherGoInto {
            get {
                return ResourceManager.GetString("TheOtherGoInto", resourceCulture);
            }
        }
        
        public static string TheOtherGoOn {
            get {
                return ResourceManager.GetString("TheOtherGoOn", resourceCulture);
            }
        }
        
        public static string TheOtherOneGoesBackToTheGallery {
            get {
                return ResourceManager.GetString("TheOtherOneGoesBackToTheGallery", resourceCulture);
            }
        }
        
        public static string TheOtherStayOutOfTheAlbum {
            get {
                return ResourceManager.GetString("TheOtherStayOutOfTheAlbum", resourceCulture);
            }
        }
        
        public static string ThePageAsItWillBeAfterTheCut {
            get {
                return ResourceManager.GetString("ThePageAsItWillBeAfterTheCut", resourceCulture);
            }
        }
        
        public static string ThePageAtTheAlbumSDPIFromTheOriginalPhotos {
            get {
                return ResourceManager.GetString("ThePageAtTheAlbumSDPIFromTheOriginalPhotos", resourceCulture);
            }
        }
        
        public static string ThePhotoCoversTheWholeCover {
            get {
                return ResourceManager.GetString("ThePhotoCoversTheWholeCover", resourceCulture);
            }
        }
        
        public static string ThePhotoFillsTheTemplateSSafeFrame {
            get {
                return ResourceManager.GetString("ThePhotoFillsTheTemplateSSafeFrame", resourceCulture);
            }
        }
        
        public static string ThePhotoOnThisCollageHasThePixelsForDPI {
            get {
                return ResourceManager.GetString("ThePhotoOnThisCollageHasThePixelsForDPI", resourceCulture);
            }
        }
        
        public static string ThePhotoZoneMustStayInsideTheCover {
            get {
                return ResourceManager.GetString("ThePhotoZoneMustStayInsideTheCover", resourceCulture);
            }
        }
        
        public static string TheProofingAPIKeyIsNotConfigured {
            get {
                return ResourceManager.GetString("TheProofingAPIKeyIsNotConfigured", resourceCulture);
            }
        }
        
        public static string TheProofingAPIKeyIsNotConfiguredSendTheAlbum {
            get {
                return ResourceManager.GetString("TheProofingAPIKeyIsNotConfiguredSendTheAlbum", resourceCulture);
            }
        }
        
        public static string ThereArenTAnySavedLayoutsForPhotosYetUse {
            get {
                return ResourceManager.GetString("ThereArenTAnySavedLayoutsForPhotosYetUse", resourceCulture);
            }
        }
        
        public static string TheSafeMarginAndTheFoldOverTheCollageInThe {
            get {
                return ResourceManager.GetString("TheSafeMarginAndTheFoldOverTheCollageInThe", resourceCulture);
            }
        }
        
        public static string TheServerDidNotAnswer {
            get {
                return ResourceManager.GetString("TheServerDidNotAnswer", resourceCulture);
            }
        }
        
        public static string TheShapeBecomesAnEmptyPhotoFrameCutToIts {
            get {
                return ResourceManager.GetString("TheShapeBecomesAnEmptyPhotoFrameCutToIts", resourceCulture);
            }
        }
        
        public static string TheSharpestOnARetinaScreenCollagesOpenA {
            get {
                return ResourceManager.GetString("TheSharpestOnARetinaScreenCollagesOpenA", resourceCulture);
            }
        }
        
        public static string TheShortlistIsClearedThePhotosStayInThe {
            get {
                return ResourceManager.GetString("TheShortlistIsClearedThePhotosStayInThe", resourceCulture);
            }
        }
        
        public static string TheSpaceBetweenThePhotos {
            get {
                return ResourceManager.GetString("TheSpaceBetweenThePhotos", resourceCulture);
            }
        }
        
        public static string TheTemplateSizeDiffers {
            get {
                return ResourceManager.GetString("TheTemplateSizeDiffers", resourceCulture);
            }
        }
        
        public static string TheWholeFileTheLabGetsThePageAndTheBleed {
            get {
                return ResourceManager.GetString("TheWholeFileTheLabGetsThePageAndTheBleed", resourceCulture);
            }
        }
        
        public static string ThisAlbumCanTGoOut {
            get {
                return ResourceManager.GetString("ThisAlbumCanTGoOut", resourceCulture);
            }
        }
        
        public static string ThisAlbumHasNoCollagesYet {
            get {
                return ResourceManager.GetString("ThisAlbumHasNoCollagesYet", resourceCulture);
            }
        }
        
        public static string ThisAlbumPointsAtPhotosThatAreNotHereAnother {
            get {
                return ResourceManager.GetString("ThisAlbumPointsAtPhotosThatAreNotHereAnother", resourceCulture);
            }
        }
        
        public static string ThisCollage {
            get {
                return ResourceManager.GetString("ThisCollage", resourceCulture);
            }
        }
        
        public static string ThisCollageHasNoFramesToSave {
            get {
                return ResourceManager.GetString("ThisCollageHasNoFramesToSave", resourceCulture);
            }
        }
        
        public static string ThisCopyOfLAYONAndTheAlbumsYouSendForClient {
            get {
                return ResourceManager.GetString("ThisCopyOfLAYONAndTheAlbumsYouSendForClient", resourceCulture);
            }
        }
        
        public static string ThisDesignIsMadeForAnotherPageShape {
            get {
                return ResourceManager.GetString("ThisDesignIsMadeForAnotherPageShape", resourceCulture);
            }
        }
        
        public static string ThisDesignSTextsUseWhichIsNotInstalledOnThis {
            get {
                return ResourceManager.GetString("ThisDesignSTextsUseWhichIsNotInstalledOnThis", resourceCulture);
            }
        }
        
        public static string ThisFolderHasALotOfPhotos {
            get {
                return ResourceManager.GetString("ThisFolderHasALotOfPhotos", resourceCulture);
            }
        }
        
        public static string ThisFreesOneOfYourLicenseSDevicesSoYouCan {
            get {
                return ResourceManager.GetString("ThisFreesOneOfYourLicenseSDevicesSoYouCan", resourceCulture);
            }
        }
        
        public static string ThisIsATrialLicenceTheFilesCarryTheLAYON {
            get {
                return ResourceManager.GetString("ThisIsATrialLicenceTheFilesCarryTheLAYON", resourceCulture);
            }
        }
        
        public static string ThisIsYourOnlyCollageAndItIsAlreadyEmpty {
            get {
                return ResourceManager.GetString("ThisIsYourOnlyCollageAndItIsAlreadyEmpty", resourceCulture);
            }
        }
        
        public static string ThisMockUpIsMadeForAnotherPageShape {
            get {
                return ResourceManager.GetString("ThisMockUpIsMadeForAnotherPageShape", resourceCulture);
            }
        }
        
        public static string ThisPageCouldNotBeRendered {
            get {
                return ResourceManager.GetString("ThisPageCouldNotBeRendered", resourceCulture);
            }
        }
        
        public static string ThisPictureCouldNotBeLoaded {
            get {
                return ResourceManager.GetString("ThisPictureCouldNotBeLoaded", resourceCulture);
            }
        }
        
        public static string ThisSessionShowsPlaceholderPhotosSoItIsNever {
            get {
                return ResourceManager.GetString("ThisSessionShowsPlaceholderPhotosSoItIsNever", resourceCulture);
            }
        }
        
        public static string ThisSystemCannotTakeAColourFromTheScreen {
            get {
                return ResourceManager.GetString("ThisSystemCannotTakeAColourFromTheScreen", resourceCulture);
            }
        }
        
        public static string ThisWindowBelongsToAnAlbumThatIsNoLongerOpen {
            get {
                return ResourceManager.GetString("ThisWindowBelongsToAnAlbumThatIsNoLongerOpen", resourceCulture);
            }
        }
        
        public static string ThosePhotosAreAlreadyInTheAlbum {
            get {
                return ResourceManager.GetString("ThosePhotosAreAlreadyInTheAlbum", resourceCulture);
            }
        }
        
        public static string ThreeAlbumsFreeExportedAndSentToYourClients {
            get {
                return ResourceManager.GetString("ThreeAlbumsFreeExportedAndSentToYourClients", resourceCulture);
            }
        }
        
        public static string ThumbnailSize {
            get {
                return ResourceManager.GetString("ThumbnailSize", resourceCulture);
            }
        }
        
        public static string TIFFLossless8BitRGBRecommendedForProPrint {
            get {
                return ResourceManager.GetString("TIFFLossless8BitRGBRecommendedForProPrint", resourceCulture);
            }
        }
        
        public static string TiltPhoto {
            get {
                return ResourceManager.GetString("TiltPhoto", resourceCulture);
            }
        }
        
        public static string Timeline {
            get {
                return ResourceManager.GetString("Timeline", resourceCulture);
            }
        }
        
        public static string TimelineEmpty {
            get {
                return ResourceManager.GetString("TimelineEmpty", resourceCulture);
            }
        }
        
        public static string To {
            get {
                return ResourceManager.GetString("To", resourceCulture);
            }
        }
        
        public static string TooManyPhotosForThisCollage {
            get {
                return ResourceManager.GetString("TooManyPhotosForThisCollage", resourceCulture);
            }
        }
        
        public static string TopLeft {
            get {
                return ResourceManager.GetString("TopLeft", resourceCulture);
            }
        }
        
        public static string TopOfTheStackFirstDragALayerUpOrDownOrUseA {
            get {
                return ResourceManager.GetString("TopOfTheStackFirstDragALayerUpOrDownOrUseA", resourceCulture);
            }
        }
        
        public static string TopRight {
            get {
                return ResourceManager.GetString("TopRight", resourceCulture);
            }
        }
        
        public static string Transparency {
            get {
                return ResourceManager.GetString("Transparency", resourceCulture);
            }
        }
        
        public static string TransparencyGradientFade {
            get {
                return ResourceManager.GetString("TransparencyGradientFade", resourceCulture);
            }
        }
        
        public static string Triangle {
            get {
                return ResourceManager.GetString("Triangle", resourceCulture);
            }
        }
        
        public static string TriangleMask {
            get {
                return ResourceManager.GetString("TriangleMask", resourceCulture);
            }
        }
        
        public static string TrimmedPage {
            get {
                return ResourceManager.GetString("TrimmedPage", resourceCulture);
            }
        }
        
        public static string TurnOnOrOff {
            get {
                return ResourceManager.GetString("TurnOnOrOff", resourceCulture);
            }
        }
        
        public static string TurnsTheWholeFrameShapeBorderShadowAndMask {
            get {
                return ResourceManager.GetString("TurnsTheWholeFrameShapeBorderShadowAndMask", resourceCulture);
            }
        }
        
        public static string Tutorials {
            get {
                return ResourceManager.GetString("Tutorials", resourceCulture);
            }
        }
        
        public static string TwoPicturesOnePerPage2048PxEachTheySwipeFrom {
            get {
                return ResourceManager.GetString("TwoPicturesOnePerPage2048PxEachTheySwipeFrom", resourceCulture);
            }
        }
        
        public static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }
        
        public static string TypeAValueOrDragACornerIconLeftRightTheLink {
            get {
                return ResourceManager.GetString("TypeAValueOrDragACornerIconLeftRightTheLink", resourceCulture);
            }
        }
        
        public static string Undo {
            get {
                return ResourceManager.GetString("Undo", resourceCulture);
            }
        }
        
        public static string UndoCtrlZ {
            get {
                return ResourceManager.GetString("UndoCtrlZ", resourceCulture);
            }
        }
        
        public static string Unhide {
            get {
                return ResourceManager.GetString("Unhide", resourceCulture);
            }
        }
        
        public static string UniformGrid {
            get {
                return ResourceManager.GetString("UniformGrid", resourceCulture);
            }
        }
        
        public static string UniformGridEveryPhotoCroppedToTheSameTile {
            get {
                return ResourceManager.GetString("UniformGridEveryPhotoCroppedToTheSameTile", resourceCulture);
            }
        }
        
        public static string UnitCm {
            get {
                return ResourceManager.GetString("UnitCm", resourceCulture);
            }
        }
        
        public static string UnitInch {
            get {
                return ResourceManager.GetString("UnitInch", resourceCulture);
            }
        }
        
        public static string UnitMm {
            get {
                return ResourceManager.GetString("UnitMm", resourceCulture);
            }
        }
        
        public static string UnmarkAll {
            get {
                return ResourceManager.GetString("UnmarkAll", resourceCulture);
            }
        }
        
        public static string UnmarkAllPhotos {
            get {
                return ResourceManager.GetString("UnmarkAllPhotos", resourceCulture);
            }
        }
        
        public static string Unmarked {
            get {
                return ResourceManager.GetString("Unmarked", resourceCulture);
            }
        }
        
        public static string UnmarkEveryPhoto {
            get {
                return ResourceManager.GetString("UnmarkEveryPhoto", resourceCulture);
            }
        }
        
        public static string Unsaved {
            get {
                return ResourceManager.GetString("Unsaved", resourceCulture);
            }
        }
        
        public static string UnsavedChanges {
            get {
                return ResourceManager.GetString("UnsavedChanges", resourceCulture);
            }
        }
        
        public static string UntitledAlbum {
            get {
                return ResourceManager.GetString("UntitledAlbum", resourceCulture);
            }
        }
        
        public static string UpdateAvailable {
            get {
                return ResourceManager.GetString("UpdateAvailable", resourceCulture);
            }
        }
        
        public static string UpdateDesign {
            get {
                return ResourceManager.GetString("UpdateDesign", resourceCulture);
            }
        }
    }
}
