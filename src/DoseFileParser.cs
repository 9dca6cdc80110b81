/*
 * Loads a .drg dose file. The format is XML:
 *
 *     <Dose personalized="false">
 *       <Name>Focus Alpha</Name>
 *       <Description>Ten minutes of alpha after a short beta start.</Description>
 *       <Signature>...</Signature>
 *       <Thumbnail>iVBORw0KGgo...</Thumbnail>
 *       <Audio>
 *     alpha: 200+10/40 pink/20
 *     off: -
 *     NOW alpha
 *     +00:10:00 off
 *       </Audio>
 *     </Dose>
 *
 * The personalized attribute is optional and false when absent. Name and Audio are required;
 * Description, Signature (kept as text) and Thumbnail (a base64 PNG) are optional. Audio is a
 * sequence in the form SbaSequence reads. A file that cannot be read gives NotLoaded; a file that
 * is not such XML, lacks Name or Audio, or has an Audio or Thumbnail that cannot be read gives
 * Corrupted.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ZalveLix
{
    public static class DoseFileParser
    {
        /// <summary>
        /// Always returns a DoseItem; its LoadResult tells whether the file gave a dose.
        /// </summary>
        public static DoseItem LoadFile(string fileName)
        {
            string text;
            try
            {
                text = File.ReadAllText(fileName);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Could not read dose file " + fileName + ": " + ex.Message);
                return new DoseItem(ParsingResult.NotLoaded);
            }

            bool personalized;
            string name;
            string description;
            string signature;
            string audio;
            Bitmap thumbnail = null;
            try
            {
                XElement root = XDocument.Parse(text).Root;
                XElement nameElement = root.Element("Name");
                XElement audioElement = root.Element("Audio");
                if (root.Name != "Dose" || nameElement == null || audioElement == null)
                {
                    Trace.WriteLine("Dose file " + fileName + " has no Dose, Name or Audio element.");
                    return new DoseItem(ParsingResult.Corrupted);
                }

                XAttribute personalizedAttribute = root.Attribute("personalized");
                personalized = personalizedAttribute != null && XmlConvert.ToBoolean(personalizedAttribute.Value);
                name = nameElement.Value;
                description = (string)root.Element("Description");
                signature = (string)root.Element("Signature");
                audio = audioElement.Value;

                SbaSequence.Parse(audio);

                XElement thumbnailElement = root.Element("Thumbnail");
                if (thumbnailElement != null)
                {
                    thumbnail = new Bitmap(new MemoryStream(Convert.FromBase64String(thumbnailElement.Value)));
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Dose file " + fileName + " is corrupted: " + ex.Message);
                return new DoseItem(ParsingResult.Corrupted);
            }

            DoseItem dose = new DoseItem(personalized, name, description, audio, signature, thumbnail, Path.GetFullPath(fileName));
            if (thumbnail != null)
            {
                thumbnail.Dispose();
            }
            return dose;
        }
    }
}
