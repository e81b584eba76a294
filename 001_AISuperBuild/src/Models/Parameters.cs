/*
 * Holds a fixed tree of tunable settings, grouped into categories of fields, and serializes that
 * tree with System.Text.Json. ParameterManager builds the default tree in its constructor.
 * SetFieldValue overwrites one field's user value by name, and ToJsonString writes the whole tree.
 * All three work on the single Data instance, so a value set before serializing appears in the
 * output. Each field carries a default value and a user value, both typed as object, plus optional
 * numeric bounds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AISuperBuild.Models
{
    /// <summary>
    /// This is the root of the settings tree. The JsonPropertyName attributes supply the lowercase
    /// and snake_case keys written by ToJsonString.
    /// </summary>
    public class Parameters
    {
        [JsonPropertyName("categories")]
        public List<Category> Categories { get; set; }
    }

    /// <summary>
    /// A named group of fields with a description. Its fields are serialized in list order.
    /// </summary>
    public class Category
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("fields")]
        public List<Field> Fields { get; set; }
    }

    /// <summary>
    /// One setting. DefaultValue and UserValue are typed as object, so a field can hold an int,
    /// double, bool or string, and the serializer writes whatever runtime value each one holds.
    /// </summary>
    public class Field
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("default_value")]
        public object DefaultValue { get; set; }

        [JsonPropertyName("user_value")]
        public object UserValue { get; set; }

        /// <summary>
        /// Min and Max are set only for numeric fields. Boolean and text fields leave them null,
        /// and ToJsonString then leaves those keys out.
        /// </summary>
        [JsonPropertyName("min")]
        public double? Min { get; set; }

        [JsonPropertyName("max")]
        public double? Max { get; set; }
    }

    public class ParameterManager
    {
        /// <summary>
        /// The private setter means Data is replaced only in the constructor, but its lists and
        /// field objects can still be changed through this reference.
        /// </summary>
        public Parameters Data { get; private set; }

        public ParameterManager()
        {
            Data = GetDefaultParameters();
        }

        /// <summary>
        /// Finds the first field with exactly this case-sensitive name across all categories, sets
        /// its UserValue and returns true. An unknown name returns false and changes nothing. The
        /// value is stored as given, and bounds are not consulted here: SetFieldValue("chunk_size",
        /// 5000) returns true and stores 5000. Passing null stores null, so user_value is then left
        /// out of the JSON. Field names in the default tree are unique, so the first match is the
        /// only one.
        /// </summary>
        public bool SetFieldValue(string fieldName, object newValue)
        {
            // SelectMany flattens each category's Fields list in order. It throws if Categories or
            // any Fields list is null, which the default tree does not have.
            var field = Data.Categories
                .SelectMany(c => c.Fields)
                .FirstOrDefault(f => f.Name == fieldName);

            if (field != null)
            {
                // Changes the shared field object in place, so the new value shows through Data
                // and in the next ToJsonString call.
                field.UserValue = newValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Serializes the current Data, including every user value set so far. With indented false
        /// the output is one line. Null properties, such as the missing bounds of boolean and text
        /// fields, are omitted rather than written as null.
        /// </summary>
        public string ToJsonString(bool indented = false)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = indented,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
            return JsonSerializer.Serialize(Data, options);
        }

        /// <summary>
        /// Builds a new tree on each call, so every ParameterManager gets its own lists and field
        /// objects.
        /// </summary>
        private Parameters GetDefaultParameters()
        {
            return new Parameters
            {
                Categories = new List<Category>
                {
                    new Category
                    {
                        // Holds the generation limits: max_token is an int from 100 to 2048, and
                        // temperature is a double from 0.0 to 1.0. Min and Max are double?, so
                        // integer bounds such as 100 are stored as 100.0.
                        Name = "LLM",
                        Description = "Modify chat model settings",
                        Fields = new List<Field>
                        {
                            new Field
                            {
                                // In every field, the user value starts equal to the default, so a
                                // fresh tree reports each default as the current value.
                                Name = "max_token",
                                Description = "Controls the LLM generation token limit...",
                                DefaultValue = 1024,
                                UserValue = 1024,
                                Min = 100,
                                Max = 2048
                            },
                            new Field
                            {
                                Name = "temperature",
                                Description = "Controls the variation/randomness in LLM responses...",
                                DefaultValue = 0.0,
                                UserValue = 0.0,
                                Min = 0.0,
                                Max = 1.0
                            }
                        }
                    },
                    new Category
                    {
                        Name = "rag_ingestion",
                        Description = "Modify how files are processed into a knowledge base",
                        Fields = new List<Field>
                        {
                            new Field
                            {
                                // Holds the ingestion settings: two boolean switches and
                                // chunk_size, an int from 50 to 1024 that defaults to 120.
                                Name = "use_semantic_splitter",
                                Description = "A semantic splitter divides text...",
                                DefaultValue = false,
                                UserValue = false
                            },
                            new Field
                            {
                                Name = "advanced_parsing",
                                Description = "Advanced Parsing extracts tables from PDFs...",
                                DefaultValue = false,
                                UserValue = false
                            },
                            new Field
                            {
                                Name = "chunk_size",
                                Description = "Chunk size determines how much data...",
                                DefaultValue = 120,
                                UserValue = 120,
                                Min = 50,
                                Max = 1024
                            }
                        }
                    },
                    new Category
                    {
                        Name = "rag_retrieval",
                        Description = "Modify how files are retrieved from a knowledge base",
                        Fields = new List<Field>
                        {
                            new Field
                            {
                                // The retrieval settings mix kinds: a boolean switch, two integer
                                // top-k counts (1 to 20 and 1 to 10), a threshold from 0.0 to 1.0,
                                // a free-text system prompt with no bounds, and another boolean.
                                Name = "knowledge_base_only",
                                Description = "When enabled, answers questions only...",
                                DefaultValue = false,
                                UserValue = false
                            },
                            new Field
                            {
                                Name = "retriever_top_k",
                                Description = "How many relevant documents should be retrieved...",
                                DefaultValue = 15,
                                UserValue = 15,
                                Min = 1,
                                Max = 20
                            },
                            new Field
                            {
                                Name = "reranker_top_k",
                                Description = "How many of the top ranked retrieved documents...",
                                DefaultValue = 4,
                                UserValue = 4,
                                Min = 1,
                                Max = 10
                            },
                            new Field
                            {
                                Name = "reranker_threshold",
                                Description = "How high a document ranked score must be...",
                                DefaultValue = 0.0,
                                UserValue = 0.0,
                                Min = 0.0,
                                Max = 1.0
                            },
                            new Field
                            {
                                Name = "system_prompt",
                                Description = "Define detailed instructions on how the RAG...",
                                DefaultValue = "Using the information contained in the context...",
                                UserValue = "Using the information contained in the context..."
                            },
                            new Field
                            {
                                Name = "query_rewriting",
                                Description = "Query rewriting uses the LLM to refine...",
                                DefaultValue = false,
                                UserValue = false
                            }
                        }
                    },
                    new Category
                    {
                        Name = "other",
                        Description = "Application-specific settings",
                        Fields = new List<Field>
                        {
                            new Field
                            {
                                // Holds the application settings. The Min of
                                // input_prompt_safety_threshold equals its default of 0.75, so its
                                // range is 0.75 to 1.0. Both display_references and
                                // conversation_history allow 0.
                                Name = "collect_metrics",
                                Description = "When enabled, calculates the ingestion...",
                                DefaultValue = false,
                                UserValue = false
                            },
                            new Field
                            {
                                Name = "use_all_files",
                                Description = "When enabled, selects all files...",
                                DefaultValue = false,
                                UserValue = false
                            },
                            new Field
                            {
                                Name = "streaming_batch_size",
                                Description = "Controls the amount of response tokens...",
                                DefaultValue = 1,
                                UserValue = 1,
                                Min = 1,
                                Max = 10
                            },
                            new Field
                            {
                                Name = "display_references",
                                Description = "The maximum amount of documents to cite...",
                                DefaultValue = 2,
                                UserValue = 2,
                                Min = 0,
                                Max = 5
                            },
                            new Field
                            {
                                Name = "reference_threshold",
                                Description = "How relevant a document must be...",
                                DefaultValue = 0.7,
                                UserValue = 0.7,
                                Min = 0.0,
                                Max = 1.0
                            },
                            new Field
                            {
                                Name = "input_prompt_safety_threshold",
                                Description = "Controls the user input safety filtering...",
                                DefaultValue = 0.75,
                                UserValue = 0.75,
                                Min = 0.75,
                                Max = 1.0
                            },
                            new Field
                            {
                                Name = "conversation_history",
                                Description = "The amount of previous messages to include...",
                                DefaultValue = 0,
                                UserValue = 0,
                                Min = 0,
                                Max = 5
                            }
                        }
                    }
                }
            };
        }
    }
}
