-- The tables that the upload and like jobs write.
CREATE TABLE Photos (Id text, GalleryId text, UserName text, Description text, FileTitle text, FileExtension text, UploadDate timestamp, Likes integer);
CREATE TABLE GuidUsers (UserName text, TotalLikes integer);
